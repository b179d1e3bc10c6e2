/*
 * Tests the touch-controller library against the HID device described by the HIDSTUB_ environment
 * variables. HidTest clears those variables in its constructor, which xUnit runs before every
 * test, so each test sets only what it changes. The tests check version and AFE-count decoding for
 * two product IDs. They also check map capture in both directions with chosen open and short
 * lines, and capture that returns 0 when the device stops mid-dump or none is present. The last
 * test checks that selectTarget accepts only a single matching device.
 */
using System;
using System.Linq;
using System.Threading;
using SerialCommunication;
using Xunit;

/// <summary>
/// Runs on the touch-controller stand-in (stubs/hid). Its state belongs to the process, so every
/// test that uses it is in this collection and starts from its defaults.
/// </summary>
[Collection("hid")]
public class HidTest
{
    public HidTest()
    {
        foreach (string name in new[] { "HIDSTUB_DEVICES", "HIDSTUB_AFE", "HIDSTUB_OPEN", "HIDSTUB_SHORT", "HIDSTUB_DUMPSTOP" })
        {
            // Setting a variable to null removes it from the process environment, so the device
            // returns to its defaults.
            Environment.SetEnvironmentVariable(name, null);
        }
    }
}

public class SerialCommunicationTests : HidTest
{
    /// <summary>
    /// Runs the setup, selectTarget and openTarget sequence that each query needs first, asserting
    /// every step, with vendor ID 0x04DD; the caller closes the target.
    /// </summary>
    static GetVersion Open(ushort pid)
    {
        GetVersion version = new GetVersion();
        Assert.True(version.ctrl.setup());
        Assert.True(version.ctrl.selectTarget(0x04DD, pid));
        Assert.True(version.ctrl.openTarget());
        return version;
    }

    [Fact]
    public void GetVersionDecodesTheControllersVersionsAndAFECounts()
    {
        GetVersion version = Open(0x98CA);
        Assert.True(version.GetDBEVersion());
        Assert.True(version.GetM3Version());
        Assert.True(version.GetAFEStatus());
        version.ctrl.closeTarget();
        Assert.Equal("2.10A", version.M3Version);
        Assert.Equal("202405", version.ARMVersion);
        Assert.Equal(new[] { "r0300", "r0301", "r0301" }, new[] { version.ARM1Version, version.ARM2Version, version.ARMNewVersion });
        Assert.Equal("0012", version.HWVersion);
        Assert.Equal("12345678", version.ParamVersion);
        Assert.Equal("1.02C", version.LPCVersion);
        // GetAFENum gives one count per AFE, and the default 98CA device has three.
        Assert.Equal(new byte[] { 40, 30, 32 }, version.GetAFENum());

        // The 969B panel that GetVersion.Main lists has one AFE.
        Environment.SetEnvironmentVariable("HIDSTUB_DEVICES", "04DD:969B");
        // With counts "24,0,0" the test expects only the 24 in GetAFENum's result, so the zero
        // counts do not appear.
        Environment.SetEnvironmentVariable("HIDSTUB_AFE", "24,0,0");
        version = Open(0x969B);
        Assert.True(version.GetAFEStatus());
        Assert.Equal(new byte[] { 24 }, version.GetAFENum());
        // A GetVersion that never opened a target fails GetM3Version, and a new one reports
        // "-----" as M3Version.
        Assert.False(new GetVersion().GetM3Version());
        Assert.Equal("-----", new GetVersion().M3Version);
    }

    [Fact]
    public void GetNoCalibCapturesFramesInBothDirections()
    {
        Environment.SetEnvironmentVariable("HIDSTUB_OPEN", "X3");
        Environment.SetEnvironmentVariable("HIDSTUB_SHORT", "Y7");
        GetMap map = new GetMap(0x04DD, 0x98CA);
        Assert.Equal(4, map.GetNoCalib(4));
        Assert.All(map.img, img => Assert.Equal(new[] { 62, 40 }, new[] { img.Width, img.Height }));
        Assert.Equal(2, map.img.Count(img => img.DataDirection));
        foreach (var img in map.img)
        {
            // Only sense-X frames (DataDirection false) list X3 as open, and only sense-Y frames
            // list Y7 as short, so each line is reported by frames of its own direction.
            Assert.Equal(img.DataDirection ? new string[0] : new[] { "X3" }, img.OpenList);
            Assert.Equal(img.DataDirection ? new[] { "Y7" } : new string[0], img.ShortList);
        }
    }

    [Fact]
    public void GetCountsOnlyTheFramesItRead()
    {
        // The panel stops answering in the middle of every dump.
        Environment.SetEnvironmentVariable("HIDSTUB_DUMPSTOP", "3");
        GetMap map = new GetMap(0x04DD, 0x98CA);
        int got = -1;
        // The capture runs on a background thread so a hang fails the 30-second Join instead of
        // blocking the test run.
        Thread capture = new Thread(() => got = map.GetNoCalib(2));
        capture.IsBackground = true;
        capture.Start();
        Assert.True(capture.Join(30000));
        // With every dump stopped part-way, no frame counts, so the result is 0 rather than the 2
        // asked for.
        Assert.Equal(0, got);

        // No device opens.
        Environment.SetEnvironmentVariable("HIDSTUB_DEVICES", "none");
        Assert.Equal(0, map.Get(2));
        Assert.Equal(0, map.GetNoCalib(2));
    }

    [Fact]
    public void SelectTargetNeedsExactlyOneDevice()
    {
        USBCon ctrl = new USBCon();
        int num;
        foreach (var devices in new[] { Tuple.Create("none", 0), Tuple.Create("04DD:98CA", 1), Tuple.Create("04DD:98CA,04DD:98CA", 2) })
        {
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICES", devices.Item1);
            Assert.True(ctrl.setup());
            // selectTarget succeeds only when exactly one device matches, and it sets num to the
            // match count in every case.
            Assert.Equal(devices.Item2 == 1, ctrl.selectTarget(0x04DD, 0x98CA, out num));
            Assert.Equal(devices.Item2, num);
            Assert.Equal(devices.Item2 == 1, ctrl.openTarget());
            // With one device the output report is 64 bytes; after a failed open its length reads
            // 0.
            Assert.Equal(devices.Item2 == 1 ? 64u : 0u, (uint)ctrl.Target.Caps.OutputReportByteLength);
            ctrl.closeTarget();
        }
    }
}
