/*
 * Reads firmware, hardware and parameter version strings and front-end sense-line counts from a
 * USB HID device through the shared USBCon, using fixed request/response report layouts.
 * GetM3Version and GetDBEVersion each send requests, check the echoed header bytes and decode
 * little-endian or BCD fields into cached strings. GetDBEVersion also puts the device into SLEEP,
 * runs the four-step GetARMVersion exchange and then sets it back to ACTIVE. GetAFEStatus fills
 * AFENum with one or three counts, depending on the product ID. Main shows the call order: setup,
 * select, open, read, close.
 */
using System;
using System.Threading;

namespace SerialCommunication
{
    public class GetVersion
    {
        /// <summary>
        /// Connection used for every exchange; it is either owned by this object (parameterless
        /// constructor) or shared with the caller.
        /// </summary>
        public USBCon ctrl;
        /// <summary>
        /// Backing fields hold the last decoded values; the public getters expose them only while
        /// the matching read flag is set.
        /// </summary>
        string _M3Version;
        string _ARM1Version;
        string _ARM2Version;
        string _ARMNewVersion;
        string _ParamVersion;
        string _HWVersion;
        string _LPCVersion;
        /// <summary>
        /// Sense-line counts, one per front end, replaced on each GetAFEStatus call.
        /// </summary>
        byte[] AFENum;
        string _ARMVersion;
        /// <summary>
        /// Set only after a successful GetM3Version and cleared at the start of each attempt, so a
        /// failed re-read hides an older value.
        /// </summary>
        bool M3ReadEnable;
        /// <summary>
        /// Gates every DBE-derived getter; it ends up equal to the GetARMVersion result inside
        /// GetDBEVersion.
        /// </summary>
        bool DBEReadEnable;

        public string M3Version
        {
            get
            {
                // Returns the placeholder "-----" until a GetM3Version call succeeds.
                if(M3ReadEnable)
                  return _M3Version;
                return "-----";
            }
            private set { _M3Version = value; }
        }

        public string ARM1Version
        {
            get 
            {
                // Like the other DBE getters, this shows "-----" whenever the last GetDBEVersion
                // did not complete all of its steps.
                if(DBEReadEnable)
                   return _ARM1Version;
                return "-----"; 
            }
            private set { _ARM1Version = value; }
        }
        public string ARM2Version
        {
            get 
            {
                if(DBEReadEnable)
                   return _ARM2Version;
                return "-----"; 
            }
            private set { _ARM2Version = value;}
        }
        public string ARMNewVersion
        {
            get 
            {
                if(DBEReadEnable)
                   return _ARMNewVersion;
                return "-----";
            }
            private set { _ARMNewVersion = value;}
        }

        public string ARMVersion
        {
            get
            {
                if(DBEReadEnable)
                   return _ARMVersion;
                return "-----";
            }
            private set { _ARMVersion = value; }
        }

        public string ParamVersion
        {
            get {
                if(DBEReadEnable)
                   return _ParamVersion;
                return "-----";
            }
            private set { _ParamVersion = value;}
        }
        public string HWVersion
        {
            get  {
                if(DBEReadEnable)
                   return _HWVersion;
                return "-----";
            }
            private set { _HWVersion = value;}
        }
        public string LPCVersion
        {
            get {
                if(DBEReadEnable)
                   return _LPCVersion;
                return "-----";
            }
            private set {_LPCVersion = value;}
        }

        /// <summary>
        /// Creates a private USBCon, on which setup, selectTarget and openTarget must be called
        /// before any read.
        /// </summary>
        public GetVersion()
        {
            ctrl = new USBCon();
            M3ReadEnable = false;
            DBEReadEnable = false;
            AFENum = new byte[3];
        }
        /// <summary>
        /// Uses the caller's connection, so opening and closing it stay with the caller.
        /// </summary>
        public GetVersion(USBCon c)
        {
            ctrl = c;
            M3ReadEnable = false;
            DBEReadEnable = false;
            AFENum = new byte[3];
        }

        /// <summary>
        /// Sends a three-byte request and accepts the reply only if it starts with 0x06, echoes
        /// request bytes 1 and 2, and has 0x01 at bytes 3 and 4.
        /// </summary>
        public bool GetM3Version()
        {
            M3ReadEnable = false;
            if (ctrl.Target.enable == false)
                return false;

            // Buffers are sized from the device's report capabilities, and the 64-byte minimum
            // keeps every fixed index used below in range.
            uint ByteLength = ctrl.Target.Caps.OutputReportByteLength;
            uint RespondLength = ctrl.Target.Caps.InputReportByteLength;
            if (ByteLength < 64 || RespondLength < 64)
            {
                return false;
            }

            /* output */
            byte[] OutBuf = new byte[ByteLength];
            byte[] RespondBuf = new byte[RespondLength];
            OutBuf[0] = 0x05;
            OutBuf[1] = 0x01;
            OutBuf[2] = 0x01;
            bool ret = ctrl.OutputTarget(OutBuf);
            if (ret == false)
                return false;

            /* recieve */
            ret = ctrl.InputTarget(ref RespondBuf);
            if (ret == false)
                return false;

            /* input */
            if ((RespondBuf[0] == 0x06) && (RespondBuf[1] == OutBuf[1]) &&
                        (RespondBuf[2] == OutBuf[2]) && (RespondBuf[3] == 0x01) &&
                        (RespondBuf[4] == 0x01))
            {
                // Bytes 5 and 6 are BCD major and minor and byte 7 is a character code, so 0x01,
                // 0x05, 0x41 decodes to "1.05A".
                M3Version = DecodeM3Version(RespondBuf[5],
                                            RespondBuf[6],
                                               RespondBuf[7],
                                               false);
                M3ReadEnable = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds "major.minor" plus an optional letter, with minor padded to two digits. In BCD
        /// mode (mode false) the letter is the raw character code, and 0 means none. In raw mode
        /// (mode true) 1..26 map to 'A'..'Z' and other values give no letter, so 2, 3, 1 becomes
        /// "2.03A".
        /// </summary>
        string DecodeM3Version(byte data0, byte data1, byte data2, bool mode)
        {
            int major, minor;
            string phabet;

            major = mode ? data0 : BCD2Int(data0);
            minor = mode ? data1 : BCD2Int(data1);
            if (mode == true)
            {
                if ((data2 > 0) && (data2 < 27))
                    phabet = ((char)('A' + (data2-1))).ToString();
                else
                    phabet = "";
            }
            else
            {
                if(data2 == 0)
                    phabet = "";
                else
                    phabet = char.ConvertFromUtf32(data2);
            }
            return string.Format("{0}.{1:00}{2}", major, minor, phabet);
        }
        /// <summary>
        /// Requests the version block with subaddress 0xE0, decodes the ARM, hardware, parameter
        /// and LPC fields, then runs GetARMVersion between SLEEP and ACTIVE state changes. The
        /// result of either state change does not affect the return value.
        /// </summary>
        public bool GetDBEVersion()
        {
            DBEReadEnable = false;
            if (ctrl.Target.enable == false)
                return false;

            uint ByteLength = ctrl.Target.Caps.OutputReportByteLength;
            uint RespondLength = ctrl.Target.Caps.InputReportByteLength;
            if (ByteLength < 64 || RespondLength < 64)
            {
                return false;
            }
            byte[] SendBuf = new byte[ByteLength];
            byte[] RespondBuf = new byte[RespondLength];

            SendBuf[0] = 0x06; //Hid report id

            SendBuf[1] = 0x00;
            SendBuf[2] = 0x07; //Report length 

            SendBuf[3] = 0x08; //report id (output report)
            SendBuf[4] = 0xE0; //Subaddress (Get Version)

            SendBuf[5] = 0x00; //option
            SendBuf[6] = 0x14; //length (allways 14)

            bool ret = ctrl.OutputTarget(SendBuf);
            if (ret == false)
                return false;
            /* recieve */
            ret = ctrl.InputTarget(ref RespondBuf);
            if (ret == false)
                return false;
            // The only reply check here is the 0x05, 0x01 header; unlike GetARMVersion, the
            // subaddress and status bytes are not checked.
            if ((RespondBuf[0] != 0x05) || RespondBuf[1] != 0x01)
                return false;
            /* input */
            DBEReadEnable = true;
            int ARM1Num, ARM2Num;

            // Each ARM field is four bytes with the highest byte passed first, so bytes 7..10 map
            // to data0..data3.
            ARM1Version = DecodeARMVersion(RespondBuf[10],
                                           RespondBuf[9],
                                              RespondBuf[8],
                                              RespondBuf[7],
                                              out ARM1Num);
            ARM2Version = DecodeARMVersion(RespondBuf[14],
                                           RespondBuf[13],
                                              RespondBuf[12],
                                              RespondBuf[11],
                                              out ARM2Num);
            // The newer of the two is chosen by numeric build number; on a tie ARM2Version is
            // used.
            ARMNewVersion = (ARM1Num > ARM2Num) ? ARM1Version : ARM2Version;
            // Packs bytes 15..18 little-endian and prints at least four decimal digits, e.g.
            // 0x00,0x00,0x04,0xD2 from high to low gives "1234".
            HWVersion = string.Format("{0:D4}", Pack4Byte(RespondBuf[18],
                                                           RespondBuf[17],
                                                              RespondBuf[16],
                                                              RespondBuf[15]));

            // Bytes 19..22 are printed as eight uppercase hex digits, so 0x12345678 gives
            // "12345678".
            ParamVersion = string.Format("{0:X8}", Pack4Byte(RespondBuf[22],
                                                           RespondBuf[21],
                                                              RespondBuf[20],
                                                              RespondBuf[19]));

            // The LPC version uses raw mode, so bytes 25, 24, 23 are plain major, minor and letter
            // index, not BCD.
            LPCVersion = DecodeM3Version(RespondBuf[25],
                                            RespondBuf[24],
                                               RespondBuf[23],
                                               true);
            SetSystemState("SLEEP", false, 100);
            bool result = GetARMVersion();
            DBEReadEnable = result;
            SetSystemState("ACTIVE", false, 100);

            return result;
        }

        /// <summary>
        /// Makes four exchanges in order: 0xF6, 0xF5 (reads the major value), 0xF4 and 0xF3 (reads
        /// the minor value). Each reply must carry the 0x05, 0x01 header, echo the subaddress at
        /// byte 3 and have a zero status at byte 4, or the whole read fails.
        /// </summary>
        bool GetARMVersion()
        {
            /* ARM Software version */
            int SoftVer, SoftMinorVer;
            if (ctrl.Target.enable == false)
                return false;

            uint ByteLength = ctrl.Target.Caps.OutputReportByteLength;
            uint RespondLength = ctrl.Target.Caps.InputReportByteLength;
            if (ByteLength < 64 || RespondLength < 64)
            {
                return false;
            }
            byte[] SendBuf = new byte[ByteLength];
            byte[] RespondBuf = new byte[RespondLength];
            bool ret;
            SendBuf[0] = 0x06; //Hid report id
            SendBuf[1] = 0x00;
            SendBuf[2] = 0x0D; //Report length 

            SendBuf[3] = 0x08; //report id (output report)

            SendBuf[4] = 0xF6; //Subaddress (ARM1SV)

            SendBuf[5] = 0x00; //option
            SendBuf[6] = 0x05; //Length (Allways 5 byte) include subaddress
            SendBuf[7] = 0x00;
            SendBuf[8] = 0xFF;
            SendBuf[9] = 0x00;
            SendBuf[10] = 0xAA;
            SendBuf[11] = 0x55;
            SendBuf[12] = 0x00;

            // SendBuf is reused for the later requests: each rewrites bytes 0..11, and byte 12
            // keeps the 0x00 written here.
            ret = ctrl.OutputTarget(SendBuf);
            if (ret == false)
                return false;
            /* recieve */
            ret = ctrl.InputTarget(ref RespondBuf);
            if (ret == false)
                return false;
            /* input */
            if ((RespondBuf[0] != 0x05) || RespondBuf[1] != 0x01 ||
                            (RespondBuf[3] != 0xF6) || RespondBuf[4] != 0x00) //Response status error
                return false;

            SendBuf[0] = 0x06; //Hid report id
            SendBuf[1] = 0x00;
            SendBuf[2] = 0x09; //Report length 

            SendBuf[3] = 0x08; //report id (output report)

            SendBuf[4] = 0xF5; //Subaddress (ARM1)

            SendBuf[5] = 0x00; //option
            SendBuf[6] = 0x01; //Length include subaddress

            SendBuf[7] = 0x00;
            SendBuf[8] = 0x00;
            SendBuf[9] = 0x00;
            SendBuf[10] = 0x00;
            SendBuf[11] = 0x00;
            ret = ctrl.OutputTarget(SendBuf);
            if (ret == false)
                return false;

            /* recieve */
            ret = ctrl.InputTarget(ref RespondBuf);
            if (ret == false)
                return false;
            /* input */
            if ((RespondBuf[0] != 0x05) || RespondBuf[1] != 0x01 ||
                               (RespondBuf[3] != 0xF5) || RespondBuf[4] != 0x00) //Response status error
                return false;

            // Major value from reply bytes 7..10, little-endian.
            SoftVer = Pack4Byte(RespondBuf[10],
                               RespondBuf[9],
                             RespondBuf[8],
                               RespondBuf[7]);

            SendBuf[0] = 0x06; //Hid report id
            SendBuf[1] = 0x00;
            SendBuf[2] = 0x0D; //Report length 

            SendBuf[3] = 0x08; //report id (output report)

            SendBuf[4] = 0xF4; //Subaddress (ARM2SV)

            SendBuf[5] = 0x00; //option
            SendBuf[6] = 0x06; //Length include subaddress

            SendBuf[7] = 0x00; //Reserved
            SendBuf[8] = 0xFF;
            SendBuf[9] = 0x00;
            SendBuf[10] = 0xAA;
            SendBuf[11] = 0x55;
            SendBuf[12] = 0x00;

            ret = ctrl.OutputTarget(SendBuf);
            if (ret == false)
                return false;
            /* recieve */
            ret = ctrl.InputTarget(ref RespondBuf);
            if (ret == false)
                return false;
            /* input */
            if ((RespondBuf[0] != 0x05) || RespondBuf[1] != 0x01 ||
                               (RespondBuf[3] != 0xF4) || RespondBuf[4] != 0x00) //Response status error
                return false;

            SendBuf[0] = 0x06; //Hid report id
            SendBuf[1] = 0x00;
            SendBuf[2] = 0x09; //Report length 

            SendBuf[3] = 0x08; //report id (output report)

            SendBuf[4] = 0xF3; //Subaddress  (ARM2)

            SendBuf[5] = 0x00; //option
            SendBuf[6] = 0x01; //Length (Allways 1 byte) include subaddress

            SendBuf[7] = 0x00;
            SendBuf[8] = 0x00;
            SendBuf[9] = 0x00;
            SendBuf[10] = 0x00;
            SendBuf[11] = 0x00;
            ret = ctrl.OutputTarget(SendBuf);
            if (ret == false)
                return false;

            /* recieve */
            ret = ctrl.InputTarget(ref RespondBuf);
            if (ret == false)
                return false;
            /* input */
            if ((RespondBuf[0] != 0x05) || RespondBuf[1] != 0x01 ||
                               (RespondBuf[3] != 0xF3) || RespondBuf[4] != 0x00) //Response status error
                return false;

            // Minor value from reply bytes 7..10 of the 0xF3 reply; if all four bytes are 0xFF,
            // Pack4Byte gives -1.
            SoftMinorVer = Pack4Byte(RespondBuf[10],
                               RespondBuf[9],
                             RespondBuf[8],
                               RespondBuf[7]);

            // A minor of -1 is shown as "**", so major 12 gives "0012**", while major 12 with
            // minor 3 gives "001203".
            if (SoftMinorVer == -1)
                ARMVersion = string.Format("{0:0000}**",
                                                    SoftVer);
            else
                ARMVersion = string.Format("{0:0000}{1:00}",
                                                     SoftVer,
                                                    SoftMinorVer);
            return true;
        }

        /// <summary>
        /// The build number is the low two bytes (data1 high, data0 low), so 0x04, 0xD2 gives
        /// "r1234". If either upper byte is nonzero, both are appended in hex, e.g.
        /// "r1234--(01:02)" for data3 0x01 and data2 0x02.
        /// </summary>
        string DecodeARMVersion(byte data3, byte data2, byte data1, byte data0, out int VerInt)
        {
            string str_ret = "r{0:D4}";

            if ((data2 != 0) || (data3 != 0))
            {
                str_ret += "--({1:X2}:{2:X2})";
            }

            VerInt = (data1 << 8) | data0;
            return string.Format(str_ret, VerInt,
                                        data3,
                                        data2);
        }

        /// <summary>
        /// Combines four bytes, most significant first, into a signed int; a top byte of 0x80 or
        /// more makes the result negative.
        /// </summary>
        int Pack4Byte(byte data3, byte data2, byte data1, byte data0)
        {
            return (data3 << 24 | data2 << 16 | data1 << 8 | data0);
        }

        /// <summary>
        /// Treats each nibble as one decimal digit, so 0x25 becomes 2*10+5 = 25.
        /// </summary>
        int BCD2Int(byte byteNum)
        {
            int BCD_data0;
            int BCD_data1;
            int dec_num;

            BCD_data0 = byteNum & 0xF;
            BCD_data1 = (byteNum & 0xF0) >> 4;
            dec_num = BCD_data1 * 10 + BCD_data0;
            return dec_num;
        }

        /// <summary>
        /// Returns false without touching AFENum if the device is not enabled. Otherwise it
        /// replaces AFENum with a new array sized for the variant before reading.
        /// </summary>
        public bool GetAFEStatus()
        {
            bool ret = false;

            if (ctrl.Target.enable == false)
                return ret;
            if (isBigpad2())
            {
                AFENum = new byte[3];
                // Every front end is read; the result is true only if all three reads succeed.
                ret = true;
                for (int i = 0; i <= 2; i++)
                {
                    ret &= GetAFESenseLine(i, ref AFENum[i]);
                }
            }
            else
            {
                AFENum = new byte[1];
                // Single-front-end variant: only bank index 0 is read.
                ret = GetAFESenseLine(0, ref AFENum[0]);
            }
            return ret;
        }

        /// <summary>
        /// Returns the field itself, so the caller's array stays the same until the next
        /// GetAFEStatus replaces it.
        /// </summary>
        public byte[] GetAFENum()
        {
            return AFENum;
        }

        /// <summary>
        /// Mode selects the register bank (1 gives 0x28, 2 gives 0x30, anything else 0x08). It
        /// writes 0x01 to address 0x1C, then a variant-dependent value to 0x1D, pausing 100 ms
        /// after each write, and then sends a type 0x03 report for address 0x1E and reads the
        /// reply.
        /// </summary>
        private bool GetAFESenseLine(int mode, ref byte num)
        {
            byte Bank, Address, Data;
            bool ret = false;
            uint ByteLength = ctrl.Target.Caps.OutputReportByteLength;
            uint RespondLength = ctrl.Target.Caps.InputReportByteLength;
            if (ByteLength < 64 || RespondLength < 64)
            {
                return ret;
            }

            byte[] OutputBuf = new byte[ByteLength];
            byte[] RespondBuf = new byte[RespondLength];
            byte[] ReadData;

            switch (mode)
            {
                case 1:
                    Bank = 0x28;
                    break;
                case 2:
                    Bank = 0x30;
                    break;
                default:
                    Bank = 0x08;
                    break;
            }
            Address = 0x1C;
            Data = 0x01;
            OutputBuf[0] = 0x06;
            // Byte 1 value 0x02 marks these as register writes; the third request uses 0x03 and is
            // the only one answered with a read.
            OutputBuf[1] = 0x02;
            OutputBuf[2] = 0x00;
            OutputBuf[3] = Bank;
            OutputBuf[4] = Address;
            OutputBuf[5] = Data;

            ret = ctrl.OutputTarget(OutputBuf);
            if (ret == false)
                return ret;
            // Pause between register writes; no reply is read for the writes.
            Thread.Sleep(100);

            Address = 0x1D;
            Data = isBigpad2() ? (byte)0x61 : (byte)0x60;
            OutputBuf[0] = 0x06;
            OutputBuf[1] = 0x02;
            OutputBuf[2] = 0x00;
            OutputBuf[3] = Bank;
            OutputBuf[4] = Address;
            OutputBuf[5] = Data;

            ret = ctrl.OutputTarget(OutputBuf);
            if (ret == false)
                return ret;
            Thread.Sleep(100);

            Address = 0x1E;
            Data = 0x00;
            OutputBuf[0] = 0x06;
            OutputBuf[1] = 0x03;
            OutputBuf[2] = 0x00;
            OutputBuf[3] = Bank;
            OutputBuf[4] = Address;
            OutputBuf[5] = Data;

            ret = ctrl.OutputTarget(OutputBuf);
            if (ret == false)
                return ret;
            ret = ctrl.InputTarget(ref RespondBuf);
            if (ret == true)
            {
                // Only a reply starting 0x05, 0x03 updates num, taken from byte 5; a count of zero
                // makes the call fail.
                if ((RespondBuf[0] == 0x05) && (RespondBuf[1] == 0x03))
                {
                    ReadData = new byte[3] { RespondBuf[3], RespondBuf[4], RespondBuf[5] };
                    num = ReadData[2];
                    if (num == 0)
                        ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Decides the front-end count and the 0x1D value (0x61 versus 0x60) from the selected
        /// device's product ID.
        /// </summary>
        bool isBigpad2()
        {
            // Any product ID other than 0x969B counts as the three-AFE variant; the 0x969B panel
            // that Main selects has one AFE.
            if (ctrl.Target.Attr.ProductID != 0x969B)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the state name to an id (SLEEP 0, DEBUG 1, ACTIVE 2, IDLE 3); an unknown name
        /// returns false without sending anything.
        /// </summary>
        bool SetSystemState(string state, bool enable, ushort time)
        {
            /*
             * system_state : deep sleep, deep debug , Active, IDLE
             * enable : enable(true) , disable(false)
             */
            if (ctrl.Target.enable == false)
                return false;

            uint ByteLength = ctrl.Target.Caps.OutputReportByteLength;
            uint RespondLength = ctrl.Target.Caps.InputReportByteLength;
            if (ByteLength < 64 || RespondLength < 64)
            {
                return false;
            }

            byte[] SendBuf = new byte[ByteLength];
            byte[] RespondBuf = new byte[RespondLength];
            bool ret;
            byte status, result;
            byte state_id;
            switch (state)
            {
                case "SLEEP":
                    state_id = 0x00;
                    break;
                case "DEBUG":
                    state_id = 0x01;
                    break;
                case "ACTIVE":
                    state_id = 0x02;
                    break;
                case "IDLE":
                    state_id = 0x03;
                    break;
                default:
                    state_id = 0xFF;
                    break;
            }
            if (state_id == 0xFF)
                return false;

            SendBuf[0] = 0x06; //Hid report id
            SendBuf[1] = 0x00;
            SendBuf[2] = 0x0C; //Report length 

            SendBuf[3] = 0x08; //report id (output report)

            SendBuf[4] = 0x02; //Subaddress (CMSysStCtrl)

            SendBuf[5] = 0x00; //option
            SendBuf[6] = 0x04; //Length (2 + n)

            SendBuf[7] = 0x00; //reseverd
            SendBuf[8] = state_id;
            SendBuf[9] = (byte)(enable ? 1 : 0);
            // The time is sent little-endian, so 100 becomes 0x64 then 0x00.
            SendBuf[10] = (byte)(time & 0xFF);
            SendBuf[11] = (byte)((time & 0xFF00) >> 8);

            ret = ctrl.OutputTarget(SendBuf);
            if (ret == false)
                return false;
            ret = ctrl.InputTarget(ref RespondBuf);
            if (ret == false)
                return false;

            // Success needs the 0x05, 0x01 header, status 0x02 at byte 3 and result 0x00 at byte
            // 4.
            if ((RespondBuf[0] == 0x05) && (RespondBuf[1] == 0x01))
            {
                status = RespondBuf[3];
                result = RespondBuf[4];
                return (status == 0x02) && (result == 0x00);
            }

            return false;
        }
        public static void Main()
        {
            // The parameterless constructor creates its own connection, which Main sets up,
            // selects and opens itself.
            GetVersion ver = new GetVersion();
            ver.ctrl.setup();
            // Product 0x969B makes isBigpad2 false, so GetAFEStatus reads one front end here.
            if (ver.ctrl.selectTarget(0x04DD, 0x969B) == false)
                return;
            if (ver.ctrl.openTarget() == true)
            {
                // Return values are not checked; the results are reached only through the
                // properties and GetAFENum.
                ver.GetDBEVersion();
                ver.GetAFEStatus();
            }
            // closeTarget runs whether or not openTarget succeeded.
            ver.ctrl.closeTarget();

            return;
        }

    }
}
