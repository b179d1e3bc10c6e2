/*
 * Merges all scans of one direction into a single SensorImage and colours it. Set sizes img from
 * the first scan whose direction matches. For each cell it keeps the largest absolute value when
 * that is over ThreshHigh, and the truncated mean otherwise, then runs ConvertImage.
 */
using System;

namespace SensorCheck
{
    public class SensorAverage
    {
        public SensorImage img;

        private bool _Direction;
        public bool Direction
        {
            get { return _Direction; }
            private set { _Direction = value; }
        }

        public SensorAverage(bool dir)
        {
            img = new SensorImage();
            Direction = dir;
        }


        public void SetParam(GetMapParam p)
        {
            img.SetParam(p);
        }

        public bool Set(SensorImage[] data)
        {
            // An empty array returns false before img is touched.
            int data_length = data.Length;
            if (data_length == 0)
                return false;

            for (int n = 0; n < data_length; n++)
            {
                if (data[n].DataDirection == Direction)
                {
                    img.Init((byte)data[n].Sense, (byte)data[n].Drive, (byte)data[n].DataType);
                    break;
                }
            }

            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    int max = int.MinValue;
                    int sum = 0;
                    int count = 0;

                    for (int n = 0; n < data_length; n++)
                    {
                        if (data[n].DataDirection == Direction)
                        {
                            max = max < Math.Abs(data[n].SensorMap[x, y]) ? Math.Abs(data[n].SensorMap[x, y]) : max;
                            sum += Math.Abs(data[n].SensorMap[x, y]);
                            count++;
                        }
                    }
                    // For example, values 10, -40 and 20 give a max of 40 and a mean of 70 / 3 =
                    // 23, so ThreshHigh 30 stores 40 and ThreshHigh 50 stores 23. A cell with no
                    // matching scans keeps max at int.MinValue and count at zero, so it gets 0.
                    img.SensorMap[x, y] = max > img.Param.ThreshHigh ? max : count > 0 ? sum / count : 0;
                }
            }
            img.SensorMapReady = true;
            return img.ConvertImage();
        }
    }
}
