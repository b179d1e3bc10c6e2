/*
 * Tests the LAN firmware updater against the display that StandIn starts once per process on a
 * free port; the display keeps every written byte in Display.Parts by command and address. Update
 * wires Updater's log, progress and finish callbacks the way the form does, runs updateStart on
 * its own thread and returns the log lines. Helpers build .fbn files from blocks of length,
 * address, data and sum. Tests cover sending each part a manifest names, and the logged failure
 * for a missing manifest, a missing file or a closed port. They also cover how the .fbn, Intel HEX
 * and .bin loaders split data and where they stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BigPad2_LANUpdater;
using DisplayStandIn;
using Xunit;

/// <summary>
/// The display stand-in (stubs/display), started once for every test of the process.
/// </summary>
static class StandIn
{
    /// <summary>
    /// The static initializer starts the display the first time any test reads Port, and runs only
    /// once per process.
    /// </summary>
    public static readonly int Port = Start();

    static int Start()
    {
        // FreePort binds port 0 to learn a free port and releases it, so the display can then bind
        // that port.
        int port = FreePort();
        Display.Start(port);
        return port;
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A part as the stand-in stored it: each byte by its address.
    public static Dictionary<long, byte> Stored(string command)
    {
        lock (Display.Parts)
        {
            // Each stored block maps its start address to its bytes; flattening gives one entry
            // per byte at start + offset, so 300 bytes at 0x1000 fill 0x1000 to 0x112B.
            // ToDictionary throws if two blocks share an address.
            return Display.Parts[command].SelectMany(block => block.Value.Select((b, i) => new KeyValuePair<long, byte>(block.Key + i, b)))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }
}

public class UpdaterTests
{
    static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        return folder;
    }

    // One .fbn block: length and address little-endian, the data, its byte sum.
    static byte[] Block(uint addr, byte[] data, int sumOffset = 0)
    {
        // The block is a 2-byte length, a 4-byte address, the data and one sum byte truncated to 8
        // bits. sumOffset is added to the sum so a test can make it wrong: data 1,2,3,4 gives 10,
        // and an offset of 1 gives 11.
        return BitConverter.GetBytes((ushort)data.Length).Concat(BitConverter.GetBytes(addr)).Concat(data)
            .Concat(new[] { (byte)(data.Sum(b => b) + sumOffset) }).ToArray();
    }

    /// <summary>
    /// The test comments treat these six 0xFF bytes, in place of a length and address, as the end
    /// of an .fbn file.
    /// </summary>
    static readonly byte[] Terminator = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

    static byte[] Bytes(int count, int seed)
    {
        byte[] data = new byte[count];
        // A fixed seed gives the same bytes every run, so a failure repeats.
        new Random(seed).NextBytes(data);
        return data;
    }

    // Form1.UpdateProc's wiring, with the log kept in a list as listBox_output keeps it.
    static List<string> Update(string manifest, ushort port, List<int> progress)
    {
        List<string> log = new List<string>();
        bool finished = false;
        Updater updater = new Updater();
        updater.updatesetting("127.0.0.1", manifest, port);
        updater.output_log = (line, isReplace) =>
        {
            // With isReplace the new line overwrites the last one; the assertion makes sure there
            // is a line to replace.
            if (isReplace)
            {
                Assert.NotEmpty(log);
                log.RemoveAt(log.Count - 1);
            }
            log.Add(line);
            return true;
        };
        updater.progress_set = value => { progress.Add(value); return true; };
        updater.post_proc = () => finished = true;
        Thread t = new Thread(updater.updateStart);
        t.Start();
        // The 60-second Join fails the test on a hang, and finished shows that post_proc ran at
        // the end.
        Assert.True(t.Join(60000));
        Assert.True(finished);
        return log;
    }

    [Fact]
    public void StartSendsEveryPartTheManifestNames()
    {
        string folder = Folder();
        byte[] bin = Bytes(700, 1);
        byte[] first = Bytes(300, 2), second = Bytes(10, 3);
        File.WriteAllBytes(Path.Combine(folder, "80_TPCON.bin"), bin);
        File.WriteAllBytes(Path.Combine(folder, "main.fbn"), Block(0x1000, first).Concat(Block(0x8000, second)).Concat(Terminator).ToArray());
        File.WriteAllText(Path.Combine(folder, "manifest.txt"), "TpCon=80_TPCON.bin\r\nMain=main.fbn\r\n");
        List<int> progress = new List<int>();

        List<string> log = Update(Path.Combine(folder, "manifest.txt"), (ushort)StandIn.Port, progress);

        Dictionary<long, byte> expected = first.Select((b, i) => new KeyValuePair<long, byte>(0x1000 + i, b))
            .Concat(second.Select((b, i) => new KeyValuePair<long, byte>(0x8000 + i, b))).ToDictionary(p => p.Key, p => p.Value);
        // FIRM0103 holds the .fbn part at its block addresses and FIRM0108 holds the TPCON .bin
        // from address 0.
        Assert.Equal(expected, StandIn.Stored("FIRM0103"));
        Assert.Equal(bin.Select((b, i) => new KeyValuePair<long, byte>(i, b)).ToDictionary(p => p.Key, p => p.Value), StandIn.Stored("FIRM0108"));
        // MAIN (firmDevNo 0) goes before TPCON (6); each logs its blocks and its version.
        int main = log.IndexOf("MAIN version : " + ((first.Sum(b => b) + second.Sum(b => b)) & 0xFFFF).ToString("X4"));
        int tpcon = log.IndexOf("TPCON version : " + (bin.Sum(b => b) & 0xFFFF).ToString("X4"));
        Assert.True(main > 0 && tpcon > main, string.Join("\n", log));
        // Both counts come to three if data is cut at 256 bytes. The .fbn's 300 bytes become 256 +
        // 44, plus the 10-byte block, and the .bin's 700 become 256 + 256 + 188.
        Assert.Contains("MAIN : 3/3 blocks", log);
        Assert.Contains("TPCON : 3/3 blocks", log);
        Assert.Equal("Update finished", log.Last());
        Assert.Equal(100, progress.Last());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void FailuresAreLoggedAndTheInputsComeBack()
    {
        string folder = Folder();
        string manifest = Path.Combine(folder, "manifest.txt");
        List<int> progress = new List<int>();
        // No manifest exists yet, so the run ends with a failure line.
        Assert.StartsWith("Update failed : ", Update(manifest, (ushort)StandIn.Port, progress).Last());

        File.WriteAllText(manifest, "Main=main.fbn\r\n");
        // The manifest names a file that is not there, and the last log line must name it.
        Assert.Contains("main.fbn", Update(manifest, (ushort)StandIn.Port, progress).Last());

        File.WriteAllBytes(Path.Combine(folder, "main.fbn"), Terminator);
        int closed = StandIn.FreePort();
        Assert.Equal("Update failed : no connection to 127.0.0.1:" + closed, Update(manifest, (ushort)closed, progress).Last());
        // Progress stays empty across all three failing runs, so a failure reports no progress.
        Assert.Empty(progress);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void FbnLoaderSplitsBlocksAndStopsAtABadOne()
    {
        string folder = Folder();
        string file = Path.Combine(folder, "part.fbn");
        byte[] big = Bytes(600, 4);
        // The middle block's sum is off by one, so loading stops there and the block after it is
        // never read.
        File.WriteAllBytes(file, Block(0x100, big).Concat(Block(0x900, Bytes(4, 5), 1)).Concat(Block(0xA00, Bytes(4, 6))).ToArray());
        dataprocFBN fbn = new dataprocFBN(256);
        fbn.filepath = file;
        fbn.loadFirmware(false);
        // 600 bytes at MaxBuffSize 256: 256, 256 and 88, each with its own sum; the bad sum stops.
        Assert.Equal(new long[] { 0x100, 0x200, 0x300 }, fbn.firmdatalist.Select(r => r.addr));
        Assert.Equal(new long[] { 256, 256, 88 }, fbn.firmdatalist.Select(r => r.length));
        Assert.Equal(big, fbn.firmdatalist.SelectMany(r => r.data));
        Assert.All(fbn.firmdatalist, r => Assert.Equal((byte)r.data.Sum(b => b), r.sum));

        // The terminator ends the file; a block cut short is dropped.
        File.WriteAllBytes(file, Block(0x10, Bytes(4, 7)).Concat(Terminator).Concat(Block(0x20, Bytes(4, 8))).ToArray());
        fbn = new dataprocFBN(256);
        fbn.filepath = file;
        fbn.loadFirmware(false);
        Assert.Equal(new long[] { 0x10 }, fbn.firmdatalist.Select(r => r.addr));
        // Take(10) keeps 10 of the second block's 15 bytes (6 header, 8 data, 1 sum), so that
        // block is cut short.
        File.WriteAllBytes(file, Block(0x10, Bytes(4, 7)).Concat(Block(0x20, Bytes(8, 8)).Take(10)).ToArray());
        fbn = new dataprocFBN(256);
        fbn.filepath = file;
        fbn.loadFirmware(false);
        Assert.Equal(new long[] { 0x10 }, fbn.firmdatalist.Select(r => r.addr));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void HexLoadersStopAtALineWithAWrongChecksum()
    {
        // The last data line's checksum should be CE.
        string folder = Folder();
        string file = Path.Combine(folder, "part.hex");
        // These are Intel HEX records. A type 04 record gives upper address 0x0080, so the base is
        // 0x800000. Data records follow at offsets 0000, 0010 and 0014, then an end record. The
        // bytes at 0014 sum with their header to 0x32, so the checksum must be 0x100 - 0x32 =
        // 0xCE, but the line carries CF.
        File.WriteAllText(file, ":0200000400807A\r\n:0400000001020304F2\r\n:040010000A0B0C0DBE\r\n:0400140005060708CF\r\n:00000001FF\r\n");
        dataprocHex hex = new dataprocHex();
        hex.filepath = file;
        hex.loadFirmware(false);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, hex.firmdatalist[0].data.Take(4));
        // dataprocHex fills one buffer from address offset 0, and 0x14 to 0x17 stay 0xFF because
        // the bad line is not loaded.
        Assert.Equal(new byte[] { 10, 11, 12, 13, 0xFF, 0xFF, 0xFF, 0xFF }, hex.firmdatalist[0].data.Skip(0x10).Take(8));

        dataprocMultiLineHex multi = new dataprocMultiLineHex();
        multi.filepath = file;
        // dataprocMultiLineHex keeps an entry per data line at base plus offset, so the first is
        // 0x800000 with four bytes, and the bad line's byte 5 appears in none.
        multi.loadFirmware(false);
        Assert.Equal(0x800000, multi.firmdatalist[0].addr);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, multi.firmdatalist[0].data);
        Assert.All(multi.firmdatalist, r => Assert.DoesNotContain((byte)5, r.data));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void BinLoaderCutsBlocksAndCapsTheTpconFile()
    {
        string folder = Folder();
        dataproc bin = new dataproc(256);
        bin.filepath = Path.Combine(folder, "part.bin");
        File.WriteAllBytes(bin.filepath, Bytes(600, 9));
        bin.loadFirmware(false);
        // A .bin has no addresses, so blocks start at 0 and step by the 256-byte buffer size.
        Assert.Equal(new long[] { 0, 256, 512 }, bin.firmdatalist.Select(r => r.addr));
        Assert.Equal(new long[] { 256, 256, 88 }, bin.firmdatalist.Select(r => r.length));

        dataproc tpcon = new dataproc(256);
        tpcon.filepath = Path.Combine(folder, "80_TPCON.bin");
        // For a file named 80_TPCON.bin the 100 bytes beyond 274432 are not loaded, leaving 274432
        // in total.
        File.WriteAllBytes(tpcon.filepath, Bytes(274432 + 100, 10));
        tpcon.loadFirmware(false);
        Assert.Equal(274432, tpcon.firmdatalist.Sum(r => r.length));
        Directory.Delete(folder, true);
    }
}
