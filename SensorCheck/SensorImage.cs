/*
 * Holds one sensor scan as a grid of raw values plus a matching grid of display colours, and flags
 * lines along the Sense axis as short or open. Init must run first: it sizes both grids from the
 * sense and drive counts and sets the direction flag. SetMap then fills the raw grid from a flat
 * array and calls ConvertImage. ConvertImage uses CalcSD's per-line means to list short and open
 * lines and colours every cell. FileOut writes either the raw values as text or the colours as a
 * picture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;

namespace SensorCheck
{
    

    public class SensorImage
    {

        public int[,] SensorMap;
        public Color[,] ColorMap;

        public GetMapParam Param;

        private int _Width;
        public int Width
        {
            get { return _Width; }
            private set { _Width = value; }
        }

        private int _Height;
        public int Height
        {
            get { return _Height; }
            private set { _Height = value; }
        }

        private bool _DataDirection;
        public bool DataDirection
        {
            get { return _DataDirection; }
            private set { _DataDirection = value; }
        }

        private int _Sense;
        public int Sense
        {
            get { return _Sense; }
            private set { _Sense = value; }
        }

        private int _Drive;
        public int Drive
        {
            get { return _Drive; }
            private set { _Drive = value; }
        }

        private int _DataType;
        public int DataType
        {
            get { return _DataType; }
            set { _DataType = value; }
        }

        public string Information
        {
            get
            {
                return string.Format("Sense:{0},Drive:{1},DataType:{2},Width:{3},Height:{4},DataDirection:{5}", Sense, Drive, DataType, Width, Height, DataDirection);
            }
        }

        public List<string> ShortList;
        public List<string> OpenList;

        public bool SensorMapReady;
        public bool ColorMapReady;

        /// <summary>
        /// ConvertImage uses index 0 for short lines and 2 to 5 for the value bands.
        /// ConvertOpenImage swaps index 1 for index 6.
        /// </summary>
        private readonly Color[] ColorTable = new Color[] { Color.Red, Color.CornflowerBlue, Color.Orange, Color.Coral, Color.LightGray, Color.White, Color.Blue };

        public SensorImage()
        {
            ShortList = new List<string>();
            OpenList = new List<string>();
            Width = 0;
            Height = 0;
            Sense = 0;
            Drive = 0;
            DataType = 0;
            DataDirection = false;
            SensorMapReady = false;
            ColorMapReady = false;

            Param = new GetMapParam();
        }

        public void SetParam(GetMapParam p)
        {
            Param = p;
        }

        public void Init(byte sense, byte drive, byte dataType)
        {
            Sense = sense;
            Drive = drive;
            DataType = dataType;

            // The larger count becomes Width. For example, Sense 30 and Drive 20 give 30 by 20
            // with DataDirection false, while Sense 20 and Drive 30 give 30 by 20 with
            // DataDirection true; equal counts take the second branch. Sense is the x axis when
            // the flag is false and the y axis when it is true.
            if (Sense > Drive)
            {
                Width = Sense;
                Height = Drive;
                DataDirection = false;
            }
            else
            {
                Width = Drive;
                Height = Sense;
                DataDirection = true;
            }

            SensorMap = null;
            ColorMap = null;

            // New arrays start at zero, and the cleared flags make ConvertImage refuse the map
            // until SetMap fills it.
            SensorMap = new int[Width, Height];
            ColorMap = new Color[Width, Height];
            SensorMapReady = false;
            ColorMapReady = false;
        }

        public bool SetMap(Int16[] data)
        {
            if (SensorMap == null)
                return false;

            int x = 0;
            int y = 0;
            // Input longer than the map is rejected. Shorter input fills only the leading cells
            // and leaves the rest at their earlier values.
            if (data.Length > Width * Height)
                return false;

            // Consecutive values step along the Sense axis and then wrap to the next drive line.
            // For Sense 3 and Drive 2 the order is (0,0), (1,0), (2,0), (0,1); for Sense 2 and
            // Drive 3 it is (0,0), (0,1), (1,0), (1,1).
            foreach (Int16 n in data)
            {
                SensorMap[x, y] = n;
                if (!DataDirection)
                {
                    x++;
                    if (x == Sense)
                    {
                        x = 0;
                        y++;
                    }
                }
                else
                {
                    y++;
                    if (y == Sense)
                    {
                        y = 0;
                        x++;
                    }
                }

            }

            SensorMapReady = true;
            return ConvertImage();
        }

        public void FileOut(string FileName, int mode)
        {
            // A map that was never initialised has zero size, so nothing is written. If the
            // directory cannot be created, that error is swallowed and the write below meets the
            // missing directory.
            if (Width == 0 || Height == 0)
                return;

            string dir = Path.GetDirectoryName(FileName);
            if (!Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                }
                catch (Exception)
                {
                }
            }
            if (mode == 0)
            {
                // Mode 0 writes UTF-16 text with one map row per line, values separated by a comma
                // and a space, and each row ended by CRLF. Any other mode saves ColorMap as a
                // picture in the format the extension picks.
                using (StreamWriter file = new StreamWriter(FileName, false, Encoding.Unicode))
                {
                    for (int y = 0; y < Height; y++)
                    {
                        for (int x = 0; x < Width; x++)
                        {
                            file.Write("{0}{1:D3}", SensorMap[x, y], x == Width - 1 ? "\r\n" : ", ");
                        }
                    }
                    file.Close();
                }
            }
            else
            {
                ImageFormat Form = ImageFormat.Bmp;
                SetImageFormat(FileName, ref Form);
                Bitmap bmp = new Bitmap(Width, Height);
                try
                {
                    for (int y = 0; y < Height; y++)
                    {
                        for (int x = 0; x < Width; x++)
                        {
                            bmp.SetPixel(x, y, ColorMap[x, y]);
                        }
                    }
                    bmp.Save(FileName, Form);
                }
                catch (Exception exception)
                {
                    // Errors from drawing or saving are printed to the console and not passed on.
                    Console.WriteLine("Error : " + exception);
                }
                finally
                {
                    bmp.Dispose();
                }
            }
        }

        public bool SetImageFormat(string name, ref ImageFormat Form)
        {
            try
            {
                string ext = Path.GetExtension(name);
                switch (ext.ToLower())
                {
                    case ".bmp":
                        Form = ImageFormat.Bmp;
                        break;

                    case ".png":
                        Form = ImageFormat.Png;
                        break;

                    default:
                        Form = ImageFormat.Jpeg;
                        break;
                }

            }
            catch (Exception exception)
            {
                Console.WriteLine("Error : " + exception);
                return false;
            }
            return true;
        }

        public bool ConvertImage()
        {
            if (!SensorMapReady)
                return false;

            // ColorMap is rebuilt on every call. ShortList and OpenList are appended to without
            // being cleared, so names from earlier calls stay and can repeat.
            ColorMap = new Color[Width, Height];

            // Using the same direction gives one mean per Sense-axis line: per column when
            // DataDirection is false, per row when it is true. Average keeps the whole-number mean
            // for the colour bands.
            CalcSD sd = new CalcSD(SensorMap, DataDirection);
            int Average = (int)sd.Average;

            if (!DataDirection)
            {
                for (int x = 0; x < Width; x++)
                {
                    // X lines count as short at or above ThreshShort, while Y lines below count as
                    // short only above it. A line listed as short is never also listed as open.
                    if (sd.LineAverage[x] >= Param.ThreshShort)
                    {
                        ShortList.Add(string.Format("X{0}", x));
                    }
                    else if (sd.LineAverage[x] <= sd.Average * Param.OpenRatio)
                    {
                        OpenList.Add(string.Format("X{0}", x));
                    }
                }
            }
            else
            {
                for (int y = 0; y < Height; y++)
                {
                    if (sd.LineAverage[y] > Param.ThreshShort)
                    {
                        ShortList.Add(string.Format("Y{0}", y));
                    }
                    else if (sd.LineAverage[y] <= sd.Average * Param.OpenRatio)
                    {
                        OpenList.Add(string.Format("Y{0}", y));
                    }
                }
            }

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    double check = Math.Abs(SensorMap[x, y]);

                    string ix = string.Format("X{0}", x);
                    string iy = string.Format("Y{0}", y);

                    // A cell is short when either its column name or its row name is listed, so
                    // each short line is coloured along its full length.
                    bool isShort = ShortList.Contains(ix) | ShortList.Contains(iy);

                    // The first match wins: short cells are red, values at least ThreshHigh are
                    // orange, at least ThreshLow coral, at least the mean light grey, and the rest
                    // white.
                    if (isShort)
                        ColorMap[x, y] = ColorTable[0];
                    else if (check >= Param.ThreshHigh)
                        ColorMap[x, y] = ColorTable[2];
                    else if (check >= Param.ThreshLow)
                        ColorMap[x, y] = ColorTable[3];
                    else if (check >= Average)
                        ColorMap[x, y] = ColorTable[4];
                    else
                        ColorMap[x, y] = ColorTable[5];
                }
            }

            ColorMapReady = true;
            return true;
        }

        /// <summary>
        /// Requires ConvertImage to have run. Every cell coloured ColorTable[1] is swapped for
        /// ColorTable[6], and other cells keep their colour.
        /// </summary>
        public bool ConvertOpenImage(Dictionary<string, string> BoardTable, List<string> OpenErrorList)
        {
            if (!ColorMapReady)
                return false;

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    if (ColorMap[x, y] == ColorTable[1])
                        ColorMap[x, y] = ColorTable[6];
                }
            }

            return true;
        }
    }
}
