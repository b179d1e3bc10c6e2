/*
 * Tests the LAN side of the updater against a local display. The search on a loopback address must
 * report exactly that display and its port, and PNCommunicateLAN must then read the name, serial,
 * firmware and package strings from it. A second test runs its own TcpListener thread that gives
 * login and password prompts and replies in two delayed pieces. It checks the lines the client
 * sends and that the split reply is joined. A third test round-trips mySetting through a temporary
 * file and checks the values a failed load leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BigPad2_LANUpdater;
using Xunit;

public class SearchTests
{
    [Fact]
    public void SearchFindsTheDisplayAndReadsItsNames()
    {
        PNSeriesMonitorSearch search = new PNSeriesMonitorSearch();
        search.searchAddress = "127.0.0.1";
        // Reading StandIn.Port runs its static initializer, which starts the display on a free
        // port before doSearch runs, so the search is expected to report that exact port.
        int port = StandIn.Port;
        search.doSearch();
        Assert.Equal(new[] { "127.0.0.1" }, search.iplist);
        Assert.Equal(new[] { (ushort)port }, search.dplist);

        // Form1 then asks each display for the dialog's columns.
        PNCommunicateLAN lan = new PNCommunicateLAN();
        lan.ipaddr = search.iplist[0];
        lan.port = search.dplist[0];
        Assert.Equal("STANDIN-80", lan.getMonitorname());
        Assert.Equal("SN0000001", lan.getSerialNumber());
        // The firmware version is checked only as four upper-case hex digits, since the test does
        // not fix its value.
        Assert.Matches(new Regex("^[0-9A-F]{4}$"), lan.getFirmwareVersion());
        Assert.Equal("", lan.getPackageVersion());
    }

    [Fact]
    public void QueriesLogInWithThePasswordAndWaitForTheWholeReply()
    {
        // A display that keeps the lines it gets and answers late, in two pieces.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint below so the
        // client connects to it.
        listener.Start();
        List<string> lines = new List<string>();
        Thread display = new Thread(() =>
        {
            try
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream ns = client.GetStream();
                    StreamReader reader = new StreamReader(ns, Encoding.ASCII);
                    // The byte count passed is text.Length, which equals the encoded length
                    // because ASCII gives one byte per character.
                    Action<string> send = text => ns.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
                    send("Login:");
                    // Each prompt is answered before the next is sent, so the three ReadLine calls
                    // capture, in order, the username, the password and the query the client sends
                    // after "OK".
                    lines.Add(reader.ReadLine());
                    send("Password:");
                    lines.Add(reader.ReadLine());
                    send("OK\r\n");
                    lines.Add(reader.ReadLine());
                    // The two sleeps deliver "STANDIN-80 000\r\n" in two late pieces, so the
                    // client has to gather both to return "STANDIN-80".
                    Thread.Sleep(300);
                    send("STANDIN-");
                    Thread.Sleep(300);
                    send("80 000\r\n");
                }
            }
            catch (IOException)
            {
            }
        });
        display.IsBackground = true;
        display.Start();
        PNCommunicateLAN lan = new PNCommunicateLAN();
        lan.ipaddr = "127.0.0.1";
        lan.port = ((IPEndPoint)listener.LocalEndpoint).Port;
        lan.username = "user";
        lan.password = "secret";
        Assert.Equal("STANDIN-80", lan.getMonitorname());
        // The 10-second Join fails the test instead of hanging if the thread stays blocked on a
        // read.
        Assert.True(display.Join(10000));
        listener.Stop();
        Assert.Equal(new[] { "user", "secret", "INF1????" }, lines);
    }

    [Fact]
    public void SettingsAreSavedAndLoaded()
    {
        // A random name in the temp folder keeps separate runs from sharing one settings file.
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        mySetting saved = new mySetting();
        saved.settingfilename = file;
        saved.ipaddress = "127.0.0.1";
        saved.manifestPath = "parts.txt";
        saved.telnetPort = 10010;
        saved.searchAddress = "127.0.0.1";
        Assert.True(saved.saveToFile());

        mySetting loaded = new mySetting();
        loaded.settingfilename = file;
        Assert.True(loaded.loadFromFile());
        Assert.Equal(new object[] { "127.0.0.1", "parts.txt", (ushort)10010, "127.0.0.1" },
            new object[] { loaded.ipaddress, loaded.manifestPath, loaded.telnetPort, loaded.searchAddress });
        File.Delete(file);

        mySetting missing = new mySetting();
        missing.settingfilename = file;
        // After the file is deleted, loadFromFile returns false and the fields keep the values a
        // new mySetting starts with, listed below.
        Assert.False(missing.loadFromFile());
        Assert.Equal(new object[] { "192.168.150.2", "manifest.txt", (ushort)10008, "255.255.255.255" },
            new object[] { missing.ipaddress, missing.manifestPath, missing.telnetPort, missing.searchAddress });
    }
}
