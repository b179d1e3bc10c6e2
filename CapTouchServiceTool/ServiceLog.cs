using System;
using System.IO;
using System.Text;

namespace CapTouchServiceTool
{
    /// <summary>
    /// The service log file. FileName is set (by a save dialog) before Open; IsReady stays false
    /// when the file can't be created, and every write is then skipped.
    /// </summary>
    public class ServiceLog
    {
        public string FileName;
        private StreamWriter Writer;

        public bool IsReady
        {
            get { return Writer != null; }
        }

        public DateTime GetDate()
        {
            return DateTime.Now;
        }

        public void Open()
        {
            Close();
            try
            {
                Writer = new StreamWriter(FileName, false, Encoding.UTF8);
            }
            catch (Exception)
            {
                Writer = null;
            }
        }

        public void WriteLine(string text)
        {
            Write(text + "\r\n");
        }

        public void Write(string text)
        {
            if (IsReady)
            {
                Writer.Write(text);
            }
        }

        /// <summary>
        /// The map's index and information, then its values row by row.
        /// </summary>
        public void WriteMap(int index, SensorCheck.SensorImage img)
        {
            WriteLine(string.Format("[Map {0}] {1}", index, img.Information));
            for (int y = 0; y < img.Height; y++)
            {
                StringBuilder row = new StringBuilder();
                for (int x = 0; x < img.Width; x++)
                {
                    row.Append(x == 0 ? "" : ",").Append(img.SensorMap[x, y]);
                }
                WriteLine(row.ToString());
            }
        }

        public void Close()
        {
            if (IsReady)
            {
                Writer.Close();
                Writer = null;
            }
        }
    }
}
