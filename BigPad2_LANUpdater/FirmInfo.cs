/*
 * Holds the fixed table of updatable firmware parts as one array of OneFirmData records, built
 * once by the static constructor and read through FirmInfo's static members. Each record pairs a
 * display name with an update command, a version query, a default file name and a manifest name,
 * plus numbers for type, file count, bit and device number. FirmNum is taken from the finished
 * array, so adding or removing a record keeps the count right without other edits.
 */
using System.Windows.Forms;
using System.Net.Sockets;

namespace BigPad2_LANUpdater {
    public class FirmInfo {
        // Firmware update firm name, command and get version command, initial file name, manifest name,
        // firm type, file number, bit address of the device to be updated
        public static readonly int FirmNum;
        /// <summary>
        /// Only the array reference is readonly: the records have public writable fields, so a
        /// change made to one record is seen by every reader of the table.
        /// </summary>
        public static readonly OneFirmData[] FirmData;

        /// <summary>
        /// A file name kept apart from the table; no record below uses it.
        /// </summary>
        public static readonly string InitialSecondFirmName;

        static FirmInfo() {
            InitialSecondFirmName = "BigPad2_SystemData.hex";

            // Array order is not device order: FirmDevBit runs 0 to 10 with 8 and 9 swapped at the
            // end, and firmDevNo is another permutation of 0 to 10 (MAIN 0, SUB 1, PACK 10), so
            // look records up by field rather than by index. The two records with a .bin file take
            // FirmType 2 and the rest take 3. Only TPLED and TPSEN set bFactory. The MAIN and PACK
            // version queries are the same strings PNCommunicateLAN sends.
            FirmData = new OneFirmData[] {
                new OneFirmData("TPFW",
                                "FIRM0109",
                                "TPFV????",
                                "BigPad2-80_TPFW.fbn",
                                "TpFw",
                                3,
                                1, // Initial value is 1
                                0,
                                5,
                                false),
                new OneFirmData("TPCON",
                                "FIRM0108",
                                "TPCV????",
                                "BigPad2-80_TPCON.bin",
                                "TpCon",
                                2,
                                1,
                                1,
                                6,
                                false),
                new OneFirmData("TPLED",
                                "FIRM0107",
                                "TPLV????",
                                "BigPad2-80_TPLED.fbn",
                                "TpLed",
                                3,
                                1,
                                2,
                                7,
                                true),
                new OneFirmData("TPSEN",
                                "FIRM0106",
                                "TPSV????",
                                "BigPad2-80_TPSEN.fbn",
                                "TpSen",
                                3,
                                1,
                                3,
                                8,
                                true),
                new OneFirmData("DP TX",
                                "FIRM0105",
                                "DPTV????",
                                "BigPad2-80_DpTx.fbn",
                                "DpTx",
                                3,
                                1,
                                4,
                                4,
                                false),
                new OneFirmData("DP RX",
                                "FIRM0104",
                                "DPRV????",
                                "BigPad2-80_DpRx.fbn",
                                "DpRx",
                                3,
                                1,
                                5,
                                3,
                                false),
                new OneFirmData("MAIN",
                                "FIRM0103",
                                "FMVR????",
                                "BigPad2-80_Main.fbn",
                                "Main",
                                3,
                                1,
                                6,
                                0,
                                false),
                new OneFirmData("DSD",
                                "FIRM0102",
                                "DSVR????",
                                "BigPad2-80_FRC.bin",
                                "Dsd",
                                2,
                                1,
                                7,
                                2,
                                false),
                new OneFirmData("KEY",
                                "FIRM0110",
                                "KYVR????",
                                "BigPad2-80_KEY.fbn",
                                "Key",
                                3,
                                1,
                                9,
                                9,
                                false),
                new OneFirmData("SUB",
                                "FIRM0101",
                                "SMVR????",
                                "BigPad2-80.fbn",
                                "Sub",
                                3,
                                1,
                                8,
                                1,
                                false),
                new OneFirmData("PACK",
                                "FIRM0111",
                                "PKGV????",
                                null,
                                "Package",
                                3,
                                1,
                                10,
                                10,
                                false)
            };
            // Must stay after the array assignment, because before it FirmData is still null and
            // reading Length would throw.
            FirmNum = FirmData.Length;
        }
    }

    /// <summary>
    /// Plain record for one firmware part; nothing checks the values, so InitialFileName may be
    /// null, as in the PACK record.
    /// </summary>
    public class OneFirmData {
        public string FirmName;
        public string Command;
        public string GetVerCommand;
        public string InitialFileName;
        public string ManifestName;
        public int FirmType;
        public int FileNum;
        public int FirmDevBit;
        public int firmDevNo;
        public bool bFactory;

        /// <summary>
        /// Copies each argument into a field by position; _FirmBit fills FirmDevBit and _FirmNo
        /// fills firmDevNo, so callers must pass the bit before the number.
        /// </summary>
        public OneFirmData(string _FirmName,
                           string _Command,
                           string _GetVerCommand,
                           string _InitialFileName,
                           string _ManifestName,
                           int _FirmType,
                           int _FileNum,
                           int _FirmBit,
                           int _FirmNo,
                           bool _bFactory) {
            FirmName = _FirmName;
            Command = _Command;
            GetVerCommand = _GetVerCommand;
            InitialFileName = _InitialFileName;
            ManifestName = _ManifestName;
            FirmType = _FirmType;
            FileNum = _FileNum;
            FirmDevBit = _FirmBit;
            firmDevNo = _FirmNo;
            bFactory = _bFactory;
        }
    }
}
