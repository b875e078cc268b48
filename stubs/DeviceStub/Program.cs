// Device stand-in: plays one network power sequencer on each loopback address given on the
// command line (for example 127.0.0.2 127.0.0.3), on the units' UDP port, and prints every
// command it takes and its state after it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using constval;
using test;

class Unit
{
    string addr;
    UdpClient udp;
    bool lcd;
    int led;
    int mask = 0xff;
    int seq;                       // 1 sequence on, 2 sequence off, 0 idle
    bool jl;
    int jl_pos;
    byte[] delays = new byte[18];  // ON0..ON8 then OFF0..OFF8: bit 7 the box, 2 x delay below

    static readonly object print_lock = new object();

    Unit(string addr)
    {
        this.addr = addr;
        for (int i = 0; i < delays.Length; i++)
            delays[i] = 2;
        udp = new UdpClient(new IPEndPoint(IPAddress.Parse(addr), ConstVal.DEV_PORT));
    }

    static void Main(string[] args)
    {
        foreach (string a in args)
            new Thread(new Unit(a).run).Start();
        Console.WriteLine("units on " + string.Join(" ", args) + ", port " + ConstVal.DEV_PORT);
    }

    void run()
    {
        while (true)
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            byte[] f = udp.Receive(ref from);
            byte[] reply = take(f);
            if (reply == null)
                continue;
            udp.Send(reply, reply.Length, from);
            lock (print_lock)
                Console.WriteLine(addr + " <- " + BitConverter.ToString(f) + " | " + state());
        }
    }

    static bool frame_ok(byte[] f)
    {
        int n = f.Length;
        if (n < 6 || !(f[0] == ConstVal.HEAD_SHORT && n == 6 || f[0] == ConstVal.HEAD_LONG && n == 22))
            return false;
        byte x = 0;
        for (int i = 1; i < n; i++)
            x ^= f[i];
        return x == 0;
    }

    byte[] take(byte[] f)
    {
        if (!frame_ok(f))
            return null;
        byte p1 = f[3], p2 = f[4];
        switch (f[2])
        {
            case ConstVal.CMD_CHECK:
                break;
            case ConstVal.CMD_DELAY:
                if (f[0] == ConstVal.HEAD_SHORT)
                {
                    byte[] body = new byte[21];
                    delays.CopyTo(body, 0);
                    return Proto.frame(ConstVal.HEAD_LONG, ConstVal.CMD_DELAY, body);
                }
                Array.Copy(f, 3, delays, 0, 18);
                return new byte[] { ConstVal.HEAD_ACK, 0, ConstVal.CMD_DELAY };
            case ConstVal.CMD_TMR:
                seq = p1 == 1 ? 1 : 2;
                return new byte[] { ConstVal.HEAD_ACK, 0, ConstVal.CMD_TMR };
            case ConstVal.CMD_SEQ:
                seq = p1 == 1 ? 1 : 2;
                break;
            case ConstVal.CMD_ALL:
                seq = 0;
                lcd = p1 == 1;
                led = p1 == 1 ? 0xff : 0;
                break;
            case ConstVal.CMD_CH:
                if (p1 == 0)
                    lcd = p2 == 1;
                else if (p1 <= 8)
                    led = p2 == 1 ? led | 1 << (p1 - 1) : led & ~(1 << (p1 - 1));
                break;
            case ConstVal.CMD_MASK:
                int bits = p1 == 0xff ? 0xff : 1 << p1;
                mask = (p2 == 1 ? mask | bits : mask & ~bits) & 0xff;
                break;
            case ConstVal.CMD_JL:
                jl = p2 == 1;
                jl_pos = p1;
                break;
            case ConstVal.CMD_JL_SW:
                seq = (led & mask) != 0 ? 2 : 1;
                break;
            default:
                return null;
        }
        return status();
    }

    /// <summary>
    /// A running sequence moves one channel before each status frame: ON from CH1 upward, OFF
    /// from CH8 downward, over the masked channels only.
    /// </summary>
    byte[] status()
    {
        if (seq == 1)
        {
            int j = 0;
            while (j < 8 && ((mask & 1 << j) == 0 || (led & 1 << j) != 0)) j++;
            if (j < 8) led |= 1 << j; else seq = 0;
        }
        else if (seq == 2)
        {
            int j = 7;
            while (j >= 0 && ((mask & 1 << j) == 0 || (led & 1 << j) == 0)) j--;
            if (j >= 0) led &= ~(1 << j); else seq = 0;
        }
        return Proto.frame(ConstVal.HEAD_STATUS, ConstVal.CMD_CHECK, new byte[] { (byte)(lcd ? 1 : 0), (byte)led, (byte)mask });
    }

    string state()
    {
        return "LCD " + (lcd ? "on" : "off") + " CH1-8 " + bits(led) + " mask " + bits(mask)
            + " seq " + (seq == 1 ? "on" : seq == 2 ? "off" : "idle") + " cascade " + (jl ? "on pos " + jl_pos : "off")
            + " delays " + BitConverter.ToString(delays);
    }

    static string bits(int v)
    {
        string s = "";
        for (int j = 0; j < 8; j++)
            s += (v & 1 << j) != 0 ? "1" : "0";
        return s;
    }
}
