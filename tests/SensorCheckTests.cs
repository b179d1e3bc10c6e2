using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using SensorCheck;
using Xunit;

public class SensorCheckTests
{
    // A frame as GetMap makes it: Init from the scan's Sense and Drive, then SetMap.
    internal static SensorImage Frame(int sense, int drive, IEnumerable<int> data)
    {
        SensorImage img = new SensorImage();
        img.Init((byte)sense, (byte)drive, 1);
        Assert.True(img.SetMap(data.Select(v => (short)v).ToArray()));
        return img;
    }

    // Columns X0..X3 of two rows, filled as a sense-X frame is (x first).
    static SensorImage XFrame(params int[] columns)
    {
        return Frame(columns.Length, 2, columns.Concat(columns));
    }

    // Rows Y0..Y1 of four columns, filled as a sense-Y frame is (y first).
    static SensorImage YFrame(params int[] rows)
    {
        return Frame(rows.Length, 4, Enumerable.Repeat(rows, 4).SelectMany(r => r));
    }

    [Fact]
    public void InitMakesTheLongerAxisTheWidthAndSetMapFillsSenseFirst()
    {
        SensorImage x = Frame(3, 2, new[] { 1, 2, 3, 4, 5, 6 });
        Assert.Equal(new[] { 3, 2 }, new[] { x.Width, x.Height });
        Assert.False(x.DataDirection);
        Assert.Equal(2, x.SensorMap[1, 0]);
        Assert.Equal(4, x.SensorMap[0, 1]);

        SensorImage y = Frame(2, 3, new[] { 1, 2, 3, 4, 5, 6 });
        Assert.Equal(new[] { 3, 2 }, new[] { y.Width, y.Height });
        Assert.True(y.DataDirection);
        Assert.Equal(2, y.SensorMap[0, 1]);
        Assert.Equal(3, y.SensorMap[1, 0]);

        SensorImage tie = new SensorImage();
        tie.Init(2, 2, 0);
        Assert.True(tie.DataDirection);
        Assert.False(tie.SetMap(new short[5]));
    }

    [Fact]
    public void ConvertImageFindsShortAndOpenLinesByDirection()
    {
        // Columns: at ThreshShort (50) is short; average 22, so at or below 15.4 is open.
        SensorImage x = Frame(4, 2, new[] { 50, 20, 20, 0, 50, 20, 20, 0 });
        Assert.Equal(new[] { "X0" }, x.ShortList);
        Assert.Equal(new[] { "X3" }, x.OpenList);

        // Rows: only above ThreshShort is short; average 32, so at or below 22.4 is open.
        int[] rows = { 50, 51, 30, 30, 0 };
        SensorImage y = Frame(5, 6, Enumerable.Repeat(rows, 6).SelectMany(r => r));
        Assert.Equal(new[] { "Y1" }, y.ShortList);
        Assert.Equal(new[] { "Y4" }, y.OpenList);
    }

    [Fact]
    public void SetMergesEachDirectionAndCountsOpenLinesOverFrames()
    {
        Check oneWay = new Check();
        Assert.False(oneWay.Set(new[] { XFrame(20, 20, 20, 20) }));

        // X3 is open in both X frames, X2 only in the second (its average is higher).
        Check check = new Check();
        Assert.True(check.Set(new[] { XFrame(10, 20, 20, 0), XFrame(90, 30, 20, 0), YFrame(20, 20) }));
        Assert.Equal(new[] { "X3" }, check.OpenErrorList);
        // Above ThreshMerge (30) the largest value stays, else the mean.
        Assert.Equal(new[] { 90, 25, 20, 0 }, Enumerable.Range(0, 4).Select(n => check.UDimg.SensorMap[n, 0]));
        Assert.Equal(new[] { "X0" }, check.UDimg.ShortList);
        Assert.Equal(4, check.LRimg.Width);
        Assert.True(check.LRimg.DataDirection);
    }

    [Fact]
    public void MakeImageHasATileForEveryFrameAndBothMergedImages()
    {
        // Two X frames and one Y frame: the bottom row holds three tiles.
        SensorImage[] frames = { XFrame(10, 20, 20, 0), XFrame(90, 30, 20, 0), YFrame(20, 20) };
        Check check = new Check();
        Assert.True(check.Set(frames));
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
        Assert.True(check.MakeImage(frames, file));
        using (Bitmap bmp = new Bitmap(file))
        {
            Assert.Equal(new[] { 12, 4 }, new[] { bmp.Width, bmp.Height });
            Assert.Equal(check.UDimg.ColorMap[0, 0].ToArgb(), bmp.GetPixel(8, 2).ToArgb());
        }
        File.Delete(file);
    }

    [Fact]
    public void MakeListReportsAConnectorWhenEnoughOfItsLinesAreOpen()
    {
        Dictionary<string, string> board = new Dictionary<string, string>();
        Dictionary<string, string> connect = new Dictionary<string, string>();
        for (int n = 0; n < 4; n++)
        {
            board["X" + n] = "Nicolaia";
            board["Y" + n] = "Astraea";
            connect["X" + n] = connect["Y" + n] = "CN1";
        }
        Dictionary<string, int> range = new Dictionary<string, int> { { "Nicolaia CN1", 4 }, { "Astraea CN1", 4 } };

        // Half of four lines (OpenConnectTH 0.5) is enough; one is not.
        Check check = new Check();
        check.OpenErrorList.AddRange(new[] { "X0", "X1", "Y3" });
        check.LRimg.ShortList.Add("Y2");
        check.MakeList(board, connect, range);
        Assert.True(check.OpenError);
        Assert.Equal(new[] { "Nicolaia CN1" }, check.OpenErrorList);
        Assert.True(check.ShortError);
        Assert.Equal(new[] { "Y2" }, check.ShortErrorList);

        Check few = new Check();
        few.OpenErrorList.Add("Y3");
        few.MakeList(board, connect, range);
        Assert.False(few.OpenError);
        Assert.False(few.ShortError);
    }

    [Fact]
    public void SensorAverageAndAnalysisSummariseFrames()
    {
        // Above ThreshHigh (100) the largest value stays, else the mean; the other direction is left out.
        SensorAverage average = new SensorAverage(false);
        Assert.True(average.Set(new[] { XFrame(10, 10, 20, 20), XFrame(150, 90, 20, 40), YFrame(500, 500) }));
        Assert.Equal(new[] { 150, 50, 20, 30 }, Enumerable.Range(0, 4).Select(n => average.img.SensorMap[n, 1]));

        SensorAnalysis analysis = new SensorAnalysis(average.img.SensorMap);
        Assert.Equal(20, analysis.ReachNum(25));
        Assert.Equal(150, analysis.ReachNum(100));

        CalcSD sd = new CalcSD(average.img.SensorMap, false);
        Assert.Equal(62, sd.Average);
        Assert.Equal(new double[] { 150, 50, 20, 30 }, sd.LineAverage);
    }
}
