using System.Net;
using System.Net.Sockets;
using System.Threading;
using constval;
using test;

namespace udp
{
    /// <summary>
    /// The program's UDP port. Replies are handed to RcvEvent on the receiving thread.
    /// </summary>
    public class MyUdp
    {
        public delegate void RcvHandler(IPEndPoint ip, byte[] data);

        public event RcvHandler RcvEvent;

        private UdpClient client;

        /// <summary>
        /// Throws when the port is already taken.
        /// </summary>
        public MyUdp()
        {
            client = new UdpClient();
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, ConstVal.HOST_PORT));
        }

        public void beginReceive()
        {
            Thread t = new Thread(receive);
            t.IsBackground = true;
            t.Start();
        }

        private void receive()
        {
            while (true)
            {
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = client.Receive(ref ep);
                if (RcvEvent != null)
                    RcvEvent(ep, data);
            }
        }

        /// <summary>
        /// Records the tick, so timer1_Tick can time out the reply, and sends to the unit. The
        /// record comes first: the reply may arrive before xsend returns.
        /// </summary>
        public void send(ref DevControl dc, long tick, byte[] data)
        {
            dc.tick = tick;
            dc.send_flag = 1;
            xsend(dc.ip.Text, data);
        }

        public void xsend(string ip, byte[] data)
        {
            client.Send(data, data.Length, new IPEndPoint(IPAddress.Parse(ip), ConstVal.DEV_PORT));
        }
    }
}
