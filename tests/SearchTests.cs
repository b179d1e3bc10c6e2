using System.IO;
using System.Text.RegularExpressions;
using BigPad2_LANUpdater;
using Xunit;

public class SearchTests
{
    [Fact]
    public void SearchFindsTheDisplayAndReadsItsNames()
    {
        PNSeriesMonitorSearch search = new PNSeriesMonitorSearch();
        search.searchAddress = "127.0.0.1";
        int port = StandIn.Port;
        search.doSearch();
        Assert.Equal(new[] { "127.0.0.1" }, search.iplist);
        Assert.Equal(new[] { (ushort)port }, search.dplist);

        // Form1 then asks each display for the dialog's columns; replies keep the read buffer's
        // zero padding.
        PNCommunicateLAN lan = new PNCommunicateLAN();
        lan.ipaddr = search.iplist[0];
        lan.port = search.dplist[0];
        Assert.Equal("STANDIN-80", lan.getMonitorname().TrimEnd('\0'));
        Assert.Equal("SN0000001", lan.getSerialNumber().TrimEnd('\0'));
        Assert.Matches(new Regex("^[0-9A-F]{4}$"), lan.getFirmwareVersion().TrimEnd('\0'));
        Assert.Equal("", lan.getPackageVersion());
    }

    [Fact]
    public void SettingsAreSavedAndLoaded()
    {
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
        Assert.False(missing.loadFromFile());
        Assert.Equal(new object[] { "192.168.150.2", "manifest.txt", (ushort)10008, "255.255.255.255" },
            new object[] { missing.ipaddress, missing.manifestPath, missing.telnetPort, missing.searchAddress });
    }
}
