/*
 * Builds a histogram of a two-dimensional integer map, binning each value by integer division by
 * Step, and answers percentile-style queries against it. Set clears the histogram and resets Step
 * and Mode before filling it, so the constructor always bins absolute values with a step of one.
 * ReachNum and FileOut then read the counts along with the smallest and largest bins recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SensorCheck
{
    public class SensorAnalysis
    {
        private int _Step;
        private int _Mode;
        private Dictionary<int, int> Hist;
        private int MinValue;
        private int MaxValue;
        private int TotalCount;

        public int Step
        {
            get { return _Step; }
            set { _Step = value; }
        }
        public int Mode
        {
            get { return _Mode; }
            set { _Mode = value; }
        }

        public SensorAnalysis(int[,] data)
        {
            Set(data);
        }
        public bool Set(int[,] data)
        {
            if (data.Rank != 2)
                return false;

            Hist = null;
            Hist = new Dictionary<int, int>();

            // Because these are reset here, new Step or Mode values only affect later
            // MakeHistogram calls. Those calls add to the counts already in Hist and widen
            // MinValue and MaxValue; only Set clears them.
            Step = 1;
            Mode = 1;
            MinValue = int.MaxValue;
            MaxValue = int.MinValue;
            MakeHistogram(data);
            return true;
        }

        public void MakeHistogram(int[,] data)
        {
            if (data.Rank != 2)
                return;

            int w = data.GetLength(0);
            int h = data.GetLength(1);
            TotalCount = data.Length;

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int index;
                    switch (Mode)
                    {
                        case 0:
                            index = data[x, y] / Step;
                            break;
                        default:
                            // Divides before taking the absolute value, and the division truncates
                            // toward zero. For example, with Step 2 the value -7 becomes -3 and
                            // lands in bin 3.
                            index = Math.Abs(data[x, y] / Step);
                            break;
                    }

                    if (Hist.ContainsKey(index))
                        Hist[index]++;
                    else
                        Hist[index] = 1;

                    if (MinValue > index)
                        MinValue = index;
                    if (MaxValue < index)
                        MaxValue = index;
                }
            }
        }
        public int ReachNum(int Num)
        {
            // Integer arithmetic keeps the border whole. For example, 250 cells at 90 give 225,
            // and 25 cells at 90 give 22 rather than 22.5.
            double Border = TotalCount * Num / 100;
            int Count = 0;
            // Walks the bins upward, summing counts, and returns the first bin whose running total
            // reaches the border; the result is a bin index, not scaled by Step. If no bin below
            // MaxValue gets there, MaxValue is returned. With no data both bounds keep their start
            // values, so int.MinValue comes back.
            for (int n = MinValue; n < MaxValue; n++)
            {
                if (Hist.ContainsKey(n))
                {
                    Count += Hist[n];
                    if (Count >= Border)
                        return n;
                }
            }
            return MaxValue;
        }

        public void FileOut(string name)
        {
            using (StreamWriter file = new StreamWriter(name))
            {
                foreach (int n in Hist.Keys)
                {
                    // Bins holding a single value are skipped. Lines come out in dictionary order,
                    // not sorted, with each bin scaled back by Step.
                    if (Hist[n] > 1)
                        file.WriteLine(string.Format("{0},{1}", n * Step, Hist[n]));
                }
                file.Close();
            }
        }
    }
}
