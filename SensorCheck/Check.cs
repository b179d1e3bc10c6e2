/*
 * Merges several sensor scans into one image per scan direction, turns their open and short line
 * lists into error results, and composes every scan plus both merged images into one picture. Set
 * must come first. Init sizes the two merged images, Calc fills them, open-line names from the
 * scans are tallied, and ConvertImage on each merged image fills its ShortList. MakeList then sets
 * the error flags and regroups open lines by board, and MakeImage draws from each ColorMap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;


namespace SensorCheck
{
    public class Check
    {
        /// <summary>
        /// UDimg takes scans whose DataDirection is false and LRimg those whose DataDirection is
        /// true. Init sizes each from a scan of that direction, so each image ends up with the
        /// matching flag.
        /// </summary>
        public SensorImage UDimg;
        public SensorImage LRimg;

        public bool OpenError;
        public bool ShortError;
        /// <summary>
        /// After Set, this list holds raw line names such as X3. After MakeList finds open errors,
        /// it holds the combined board and connection keys that passed the threshold instead.
        /// </summary>
        public List<string> OpenErrorList;
        public List<string> ShortErrorList;

        public Check()
        {
            UDimg = new SensorImage();
            LRimg = new SensorImage();

            OpenError = false;
            ShortError = false;
            OpenErrorList = new List<string>();
            ShortErrorList = new List<string>();
        }

        public void SetParam(GetMapParam UDparam, GetMapParam LRParam)
        {
            UDimg.SetParam(UDparam);
            LRimg.SetParam(LRParam);
        }

        /// <summary>
        /// Sizes each merged image from the first scan of its direction; Calc later reads every
        /// scan of that direction with those dimensions. Returns false unless both directions
        /// occur, and Set then stops before merging.
        /// </summary>
        private bool Init(SensorImage[] data)
        {
            bool UD_flag = false;
            bool LR_flag = false;
            for (int n = 0; n < data.Length; n++)
            {
                if (!data[n].DataDirection && !UD_flag)
                {
                    UDimg.Init((byte)data[n].Sense, (byte)data[n].Drive, (byte)data[n].DataType);
                    UD_flag = true;
                }
                else if (data[n].DataDirection && !LR_flag)
                {
                    LRimg.Init((byte)data[n].Sense, (byte)data[n].Drive, (byte)data[n].DataType);
                    LR_flag = true;
                }
                if (UD_flag & LR_flag)
                    break;
            }
            return UD_flag & LR_flag;
        }

        /// <summary>
        /// For each cell, reads the absolute values of every scan whose direction matches img. It
        /// keeps the largest value when that exceeds ThreshMerge, and otherwise the truncated mean.
        /// For example, values 5, -30 and 10 give a max of 30 and a mean of 15, so the cell becomes
        /// 30 only if ThreshMerge is below 30.
        /// </summary>
        private void Calc(SensorImage[] data, ref SensorImage img)
        {
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    int max = int.MinValue;
                    int sum = 0;
                    int count = 0;

                    for (int n = 0; n < data.Length; n++)
                    {
                        if (img.DataDirection == data[n].DataDirection)
                        {
                            max = max < Math.Abs(data[n].SensorMap[x, y]) ? Math.Abs(data[n].SensorMap[x, y]) : max;
                            sum += Math.Abs(data[n].SensorMap[x, y]);
                            count++;
                        }
                    }
                    img.SensorMap[x, y] = max > img.Param.ThreshMerge ? max : count > 0 ? sum / count : 0;
                }
            }
            // Marks the map as filled so that ConvertImage will accept it.
            img.SensorMapReady = true;
        }

        public bool Set(SensorImage[] data)
        {
            if (!Init(data))
                return false;

            Calc(data, ref UDimg);
            Calc(data, ref LRimg);

            // Counts how many scans list each line name as open. A name is kept only when it
            // appears in more than OpenDetectNum scans, so with OpenDetectNum 2 it needs three.
            Dictionary<string, int> dic = new Dictionary<string, int>();
            for (int n = 0; n < data.Length; n++)
            {
                foreach (string str in data[n].OpenList)
                {
                    if (dic.ContainsKey(str))
                        dic[str]++;
                    else
                        dic[str] = 1;
                }
            }
            foreach (KeyValuePair<string, int> pair in dic)
            {
                if (pair.Value > UDimg.Param.OpenDetectNum)
                    OpenErrorList.Add(pair.Key);
            }


            // The single & makes both images convert even if the first fails. Each conversion also
            // fills that image's ShortList, which MakeList reads.
            bool ret = UDimg.ConvertImage() & LRimg.ConvertImage();

            return ret;
        }

        /// <summary>
        /// Call this after Set. A name missing from BoardTable or ConnectTable, or a combined key
        /// missing from RangeTable, makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public void MakeList(Dictionary<string, string> BoardTable, Dictionary<string, string> ConnectTable, Dictionary<string, int> RangeTable)
        {
            OpenError = OpenErrorList.Count > 0;
            ShortError = UDimg.ShortList.Count > 0 | LRimg.ShortList.Count > 0;

            if (ShortError)
            {
                foreach (string str in UDimg.ShortList.Concat(LRimg.ShortList))
                    ShortErrorList.Add(str);
            }

            if (OpenError) //< 接続、層を盤面対応
            {
                Dictionary<string, int> NewDic = new Dictionary<string, int>();
                foreach (string str in OpenErrorList)
                {
                    // Groups open lines by their board and connection entries joined with a space,
                    // and counts the lines in each group.
                    string tmp = string.Format("{0} {1}", BoardTable[str], ConnectTable[str]);
                    if (!NewDic.ContainsKey(tmp))
                        NewDic[tmp] = 1;
                    else
                        NewDic[tmp]++;
                }

                OpenErrorList.Clear();
                foreach (KeyValuePair<string, int> pair in NewDic)
                {
                    // A group stays an error only when its count reaches RangeTable times
                    // OpenConnectTH. For example, an entry of 4 with a threshold of 2 needs at
                    // least 8 lines sharing the key.
                    if (pair.Value >= RangeTable[pair.Key] * UDimg.Param.OpenConnectTH)
                        OpenErrorList.Add(pair.Key);
                }
                // OpenError follows the filtered list, so it is cleared when no group passes.
                if (OpenErrorList.Count == 0)
                    OpenError = false;
            }
        }

        /// <summary>
        /// Builds the lists first and then writes the picture. The return value reports only the
        /// picture's success; the lists are built either way.
        /// </summary>
        public bool MakeList(SensorImage[] data, string fileName, Dictionary<string, string> BoardTable, Dictionary<string, string> ConnectTable, Dictionary<string, int> RangeTable)
        {
            MakeList(BoardTable, ConnectTable, RangeTable);

            return MakeImage(data, fileName);
        }

        /// <summary>
        /// Lays out the image as two rows of tiles: direction-true scans on the top row and
        /// direction-false scans on the bottom row, each followed by its merged image. The width
        /// allows for the longer row plus one tile. Returns false when the image is not written.
        /// </summary>
        public bool MakeImage(SensorImage[] data, string fileName)
        {
            int xoff, yoff;
            int yU = 0;
            int yL = 0;
            int data_length = data.Length;
            int width = LRimg.Width;
            int height = UDimg.Height;
            int directionTrue = data.Count(d => d.DataDirection);
            // Tiles are LRimg wide and UDimg tall. For example, three direction-true scans and two
            // direction-false scans make the picture four tiles wide.
            int total_width = width * (Math.Max(directionTrue, data_length - directionTrue) + 1);
            int total_height = height << 1;
            ImageFormat Form = ImageFormat.Bmp;
            // The extension picks the format; if SetImageFormat fails, Bmp stays.
            SetImageFormat(fileName, ref Form);
            Bitmap bmp = new Bitmap(total_width, total_height);
            try
            {
                for (int n = 0; n < data_length; n++)
                {
                    if (data[n].DataDirection)
                    {
                        // yU and yL count the tiles placed so far in the top and bottom rows,
                        // which gives the next x offset.
                        xoff = yU * width;
                        yoff = 0;
                        yU++;
                    }
                    else
                    {
                        xoff = yL * width;
                        yoff = height;
                        yL++;
                    }
                    for (int y = 0; y < data[n].Height; y++)
                    {
                        for (int x = 0; x < data[n].Width; x++)
                        {
                            bmp.SetPixel(x + xoff, y + yoff, data[n].ColorMap[x, y]);
                        }
                    }
                }

                // Each merged image follows the last scan tile of its row. In the example above,
                // LRimg starts at tile 3 on the top row and UDimg at tile 2 on the bottom row.
                xoff = yU * width;
                yoff = 0;
                for (int y = 0; y < LRimg.Height; y++)
                {
                    for (int x = 0; x < LRimg.Width; x++)
                    {
                        bmp.SetPixel(x + xoff, y + yoff, LRimg.ColorMap[x, y]);
                    }
                }
                xoff = yL * width;
                yoff = height;
                for (int y = 0; y < UDimg.Height; y++)
                {
                    for (int x = 0; x < UDimg.Width; x++)
                    {
                        bmp.SetPixel(x + xoff, y + yoff, UDimg.ColorMap[x, y]);
                    }
                }
                bmp.Save(fileName, Form);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                bmp.Dispose();
            }
            return true;
        }


        public bool SetImageFormat(string name, ref ImageFormat Form)
        {
            try
            {
                string ext = Path.GetExtension(name);
                // Only .bmp and .png are matched, without regard to case; any other extension, or
                // none, gives Jpeg. A null name leaves ext null, so ToLower throws and the method
                // returns false with Form unchanged.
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





    }
}
