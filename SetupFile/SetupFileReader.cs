using System;
using System.Collections.Generic;
using System.IO;

namespace SetupFile
{
    /// <summary>
    /// Reads a setup file of key=value lines into DataList. Lines without '=' are skipped, and a
    /// later line replaces an earlier one with the same key.
    /// </summary>
    public class SetupFileReader
    {
        public bool IsReady;
        public Dictionary<string, string> DataList;

        public SetupFileReader(string path)
        {
            DataList = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int pos = line.IndexOf('=');
                    if (pos > 0)
                    {
                        DataList[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
                    }
                }
                IsReady = true;
            }
            catch (Exception)
            {
                IsReady = false;
            }
        }
    }
}
