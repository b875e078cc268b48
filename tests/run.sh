#!/bin/bash
# Installs what the program and its tests need on a new Debian machine, builds them and runs all
# tests under Xvfb in a scratch folder.
set -e
cd "$(dirname "$0")/.."
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth fonts-wqy-microhei fonts-liberation >/dev/null
# Windows' default UI font has the metrics of Liberation Sans, not of DejaVu Sans.
cat > /etc/fonts/conf.d/30-microsoft-sans-serif.conf <<'CONF'
<?xml version="1.0"?>
<!DOCTYPE fontconfig SYSTEM "fonts.dtd">
<fontconfig><alias binding="same"><family>Microsoft Sans Serif</family><prefer><family>Liberation Sans</family></prefer></alias></fontconfig>
CONF
dotnet build tests/test.Tests.csproj -c Release -nologo -v q -clp:ErrorsOnly
scratch=$(mktemp -d)
cp -r ~/.nuget/packages/nunit.consolerunner/3.16.3/tools/. tests/bin/Release/net48/. "$scratch"
cd "$scratch"
HOME="$scratch" MONO_IOMAP=all xvfb-run -a mono nunit3-console.exe test.Tests.dll --inprocess --noresult "$@"
