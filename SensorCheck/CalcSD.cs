/*
 * Computes statistics over the absolute values of a two-dimensional integer map: their mean, their
 * population standard deviation, and a mean per line along the axis that the direction flag picks.
 * The constructor stores the flag and then runs Set. Set sizes LineAverage and runs the mean pass
 * before the deviation pass.
 */
using System;

namespace SensorCheck
{
    public class CalcSD
    {
        private int Width = 0;
        private int Height = 0;
        private bool DataDirection = false;

        public double Average = 0;
        public int Count = 0;
        public double SD = 0;
        public double[] LineAverage = null;

        public CalcSD(int[,] data, bool direction)
        {
            // Must be set before Set runs. Set reads it to decide whether LineAverage gets one
            // entry per column (false) or one per row (true).
            DataDirection = direction;

            Set(data);
        }

        public bool Set(int[,] data)
        {
            Width = data.GetLength(0);
            Height = data.GetLength(1);
            Average = 0;
            Count = 0;
            SD = 0;
            if (!DataDirection)
                LineAverage = new double[Width];
            else
                LineAverage = new double[Height];

            // An empty map returns at this point, leaving Average, SD and Count at zero and
            // LineAverage all zeros.
            if (Width * Height == 0)
                return true;

            CalcAverage(data);
            CalcStandardDeviation(data);
            return true;
        }

        private void CalcAverage(int[,] data)
        {
            long sum = 0;
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int value = Math.Abs(data[x, y]);
                    sum += value;
                    Count++;

                    if (!DataDirection)
                        LineAverage[x] += value;
                    else
                        LineAverage[y] += value;
                }
            }
            // sum / Count is long division, so the fraction is dropped before the value becomes a
            // double. For example, values 1 and 2 give 1, not 1.5.
            Average = Count > 0 ? sum / Count : 0;

            for (int z = 0; z < LineAverage.Length; z++)
            {
                if (!DataDirection)
                    LineAverage[z] /= Height;
                else
                    LineAverage[z] /= Width;
            }
        }

        private void CalcStandardDeviation(int[,] data)
        {
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    SD += Math.Pow(Math.Abs(data[x, y]) - Average, 2);
                }
            }
            SD = Count > 0 ? Math.Sqrt(SD / Count) : 0;
        }
    }





}
