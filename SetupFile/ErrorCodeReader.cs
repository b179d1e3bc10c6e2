using System;
using System.Collections.Generic;

namespace SetupFile
{
    /// <summary>
    /// Reads the pin information file: one message line for each ERROR_STATUS name, and one line
    /// per connector, "board connector=first-last", e.g. "Astraea CN1=Y0-Y9", which maps each of
    /// those lines to its board and connector.
    /// </summary>
    public class ErrorCodeReader
    {
        public enum ERROR_STATUS
        {
            USBCONNECT,
            DBEAFE_CONNECT,
            SHORT,
            OPEN,
            UNKNOWN
        }

        public bool IsReady;
        public Dictionary<string, string> BoardTable;
        public Dictionary<string, string> ConnectTable;
        public Dictionary<string, int> RangeTable;

        private Dictionary<string, string> Message;

        public ErrorCodeReader(string path)
        {
            BoardTable = new Dictionary<string, string>();
            ConnectTable = new Dictionary<string, string>();
            RangeTable = new Dictionary<string, int>();
            SetupFileReader file = new SetupFileReader(path);
            Message = file.DataList;
            try
            {
                foreach (ERROR_STATUS status in Enum.GetValues(typeof(ERROR_STATUS)))
                {
                    if (!Message.ContainsKey(status.ToString()))
                    {
                        return;
                    }
                }
                foreach (KeyValuePair<string, string> pair in file.DataList)
                {
                    string[] names = pair.Key.Split(' ');
                    if (names.Length != 2)
                    {
                        continue;
                    }
                    // "X30-X45": the axis letter, then the first and last line numbers.
                    string[] range = pair.Value.Split('-');
                    int first = int.Parse(range[0].Substring(1));
                    int last = int.Parse(range[1].Substring(1));
                    for (int n = first; n <= last; n++)
                    {
                        string line = range[0].Substring(0, 1) + n;
                        BoardTable[line] = names[0];
                        ConnectTable[line] = names[1];
                    }
                    RangeTable[pair.Key] = last - first + 1;
                }
                IsReady = file.IsReady;
            }
            catch (Exception)
            {
                IsReady = false;
            }
        }

        /// <summary>
        /// The code's message as one Status line.
        /// </summary>
        public string Get(ERROR_STATUS status)
        {
            return Message[status.ToString()] + "\r\n";
        }

        public string GetShortError(List<string> lines)
        {
            return Get(ERROR_STATUS.SHORT) + string.Join(", ", lines) + "\r\n";
        }

        public string GetOpenError(List<string> connections)
        {
            return Get(ERROR_STATUS.OPEN) + string.Join(", ", connections) + "\r\n";
        }
    }
}
