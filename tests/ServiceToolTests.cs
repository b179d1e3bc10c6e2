/*
 * Runs the service tool's check end to end without its window. The test reads the setup file for
 * IDs, AFE counts, map counts and thresholds, and reads the pin file that maps lines to boards and
 * connectors. It then checks versions, captures maps, logs them and has Check turn open lines into
 * connector names. The HID device is set to report X15 through X29 open and Y12 short, and the
 * test checks the reported connector, the short line, the error text and the log layout. A second
 * test checks that a missing file or an empty log name leaves each reader or log not ready.
 */
using System;
using System.IO;
using System.Linq;
using CapTouchServiceTool;
using CapTouchServiceTool.Properties;
using SensorCheck;
using SerialCommunication;
using SetupFile;
using Xunit;

/// <summary>
/// The check as MainWindow runs it, outside WPF, on the touch-controller stand-in.
/// </summary>
public class ServiceToolTests : HidTest
{
    // The files that Properties.Settings names, shipped beside the tool (and these tests).
    static string Setting(string name)
    {
        // Settings store paths with backslashes; swapping in the platform separator lets the same
        // names open on any OS, relative to the test binary folder.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name.Replace('\\', Path.DirectorySeparatorChar));
    }

    [Fact]
    public void CheckFindsTheOpenConnectorAndTheShortLine()
    {
        // Window_Initialized
        SetupFileReader ini = new SetupFileReader(Setting(Settings.Default.IniFile));
        Assert.True(ini.IsReady);
        // VID and PID are stored as hex text, so they are parsed in base 16.
        ushort vid = Convert.ToUInt16(ini.DataList["VID"], 16);
        ushort pid = Convert.ToUInt16(ini.DataList["PID"], 16);
        int[] afe = new[] { "AFESensorNum0", "AFESensorNum1", "AFESensorNum2" }.Select(key => int.Parse(ini.DataList[key])).ToArray();
        int getMapNum = int.Parse(ini.DataList["GetMapNum"]);
        int saveMapNum = int.Parse(ini.DataList["SaveMapNum"]);
        GetMapParam param = new GetMapParam();
        param.ThreshHigh = int.Parse(ini.DataList["ThreshHigh"]);
        param.ThreshLow = int.Parse(ini.DataList["ThreshLow"]);
        param.ThreshMerge = int.Parse(ini.DataList["ThreshMerge"]);
        param.OpenRatio = double.Parse(ini.DataList["OpenRatio"]);
        param.ThreshShort = double.Parse(ini.DataList["ThreshShort"]);
        param.OpenConnectTH = double.Parse(ini.DataList["OpenConnectTH"]);
        param.OpenDetectNum = int.Parse(ini.DataList["OpenDetectNum"]);
        ErrorCodeReader pins = new ErrorCodeReader(Setting(Settings.Default.PinIniFile));
        Assert.True(pins.IsReady);

        // The panel: connector CN2 of the Nicolaia board open, line Y12 short.
        Environment.SetEnvironmentVariable("HIDSTUB_OPEN", string.Join(",", Enumerable.Range(15, 15).Select(n => "X" + n)));
        Environment.SetEnvironmentVariable("HIDSTUB_SHORT", "Y12");
        USBCon ctrl = new USBCon();
        ctrl.setup();
        int num;
        Assert.True(ctrl.selectTarget(vid, pid, out num));

        // VersionCheck
        GetVersion version = new GetVersion(ctrl);
        Assert.True(version.ctrl.openTarget());
        // The non-short-circuit & runs all three queries even if one fails, so every version field
        // is filled before the assertion.
        Assert.True(version.GetDBEVersion() & version.GetM3Version() & version.GetAFEStatus());
        byte[] afeStatus = version.GetAFENum();
        version.ctrl.closeTarget();
        Assert.Equal(afe[0], afeStatus[0]);
        // Only the first AFE count must match its setting on its own; the other two are compared
        // as a sum, so their split between the two may differ.
        Assert.Equal(afe[1] + afe[2], afeStatus[1] + afeStatus[2]);

        // SensorCheck
        string logFile = Path.GetTempFileName();
        ServiceLog log = new ServiceLog();
        log.FileName = logFile;
        log.Open();
        Assert.True(log.IsReady);
        GetMap map = new GetMap(vid, pid);
        map.SetParam(param);
        // Every requested frame must be captured, but only the first saveMapNum are written to the
        // log.
        Assert.Equal(getMapNum, map.GetNoCalib(getMapNum));
        for (int idx = 0; idx < saveMapNum; idx++)
        {
            log.WriteMap(idx, map.img[idx]);
        }
        Check check = new Check();
        // The same parameter set is passed as both arguments of SetParam.
        check.SetParam(param, param);
        check.Set(map.img);
        check.MakeList(pins.BoardTable, pins.ConnectTable, pins.RangeTable);
        Assert.Equal(new[] { "Nicolaia CN2" }, check.OpenErrorList);
        Assert.Equal(new[] { "Y12" }, check.ShortErrorList);
        string error = pins.GetShortError(check.ShortErrorList) + pins.GetOpenError(check.OpenErrorList);
        // The error text is the SHORT heading and each short line, then the OPEN heading and each
        // connector, with every entry ending in CRLF.
        Assert.Equal(pins.Get(ErrorCodeReader.ERROR_STATUS.SHORT) + "Y12\r\n" + pins.Get(ErrorCodeReader.ERROR_STATUS.OPEN) + "Nicolaia CN2\r\n", error);
        log.Write(error);
        log.Close();

        string[] lines = File.ReadAllLines(logFile);
        File.Delete(logFile);
        // Each saved map takes one header line plus afe[0] row lines, and the test expects four
        // more lines after the maps.
        Assert.Equal(saveMapNum * (1 + afe[0]) + 4, lines.Length);
        // Map 3's header sits at index 3 × (1 + afe[0]), which holds only if every map block has
        // that fixed size.
        Assert.StartsWith("[Map 3] Sense:", lines[3 * (1 + afe[0])]);
        Assert.Equal("200", lines[1 + 12].Split(',')[0]);
        // Each row holds afe[1] + afe[2] comma-separated values.
        Assert.Equal(afe[1] + afe[2], lines[1].Split(',').Length);
    }

    [Fact]
    public void MissingFilesAndNamesAreNotReady()
    {
        Assert.False(new SetupFileReader("no such file.ini").IsReady);
        Assert.False(new ErrorCodeReader("no such file.ini").IsReady);
        ServiceLog log = new ServiceLog();
        log.FileName = "";
        log.Open();
        Assert.False(log.IsReady);
    }
}
