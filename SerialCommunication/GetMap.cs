/*
 * Drives a USB device through USBCon by sending fixed-layout output reports and checking the
 * leading bytes of the input replies, reads raw 16-bit map frames from it and wraps each frame in
 * a SensorImage. Every command sizes its buffers from the device's reported lengths and refuses to
 * run when either length is under 64 bytes. A successful SetScanControl reply fills the shared
 * scan fields, and GetDCDump reads those fields to size and gate the dump, so a scan-control call
 * must succeed before each dump. Get and GetNoCalib loop over frames, reopening the device each
 * time; they switch it to the DEBUG state on the first frame and back to ACTIVE after the last
 * frame or when they give up. Main captures six frames and hands them to Check for file output.
 */
using System;
using SensorCheck;

namespace SerialCommunication
{
	public class GetMap
	{
		/// <summary>
		/// Connection shared by every command; Get, GetNoCalib and LPCSetConfig re-run setup,
		/// selectTarget and openTarget on it.
		/// </summary>
		private USBCon ctrl;

		/// <summary>
		/// Filled only from bytes 7 to 14 of a matching SetScanControl reply; after a failed call
		/// they keep their previous values.
		/// </summary>
		private byte  ScanStartTrig;
		private byte  DataType;
		private byte  SpotS1;
		private byte  SpotS2;
		private byte  SpotD1;
		private byte  SpotD2;
		private byte  Sense;
		private byte  Drive;

		/// <summary>
		/// Replaced by each Get or GetNoCalib call with num entries. Entries after an early return
		/// stay null, and entries whose device open failed hold a SensorImage that was never
		/// initialised.
		/// </summary>
		public SensorImage[] img;
		public GetMapParam Param;
		/// <summary>
		/// Holds Drive*Sense decoded values from the last successful GetDCDump; each dump allocates
		/// a new array.
		/// </summary>
		private Int16[] DCData;

		UInt16 VID;
		UInt16 PID;
		/// <summary>
		/// Opens the device at once, but the results of setup, selectTarget and openTarget are not
		/// checked here.
		/// </summary>
		public GetMap(UInt16 vID, UInt16 pID)
		{
			VID = vID;
			PID = pID;
			ctrl = new USBCon();
			Param = new GetMapParam();
			ctrl.setup();
			ctrl.selectTarget(VID, PID);
			ctrl.openTarget();
		}
		/// <summary>
		/// Copies p into this object's own Param through Set; Get and GetNoCalib hand that Param to
		/// every image.
		/// </summary>
		public void SetParam(GetMapParam p)
		{
			Param.Set(p);
		}
		/// <summary>
		/// Writes the one-byte trigger to group 0x47, offset 0. The reply must be type 0x05, ID
		/// 0x01, with the same group and offset; only then are the scan fields refreshed and true
		/// returned.
		/// </summary>
		private bool SetScanControl(byte trig)
		{
			// Target Check
			if (!ctrl.Target.enable)
			{
				return false;
			}

			uint OLength = ctrl.Target.Caps.OutputReportByteLength;
			uint ILength = ctrl.Target.Caps.InputReportByteLength;
			// The 64-byte minimum keeps every fixed index used below, up to 14, inside the
			// buffers.
			if (OLength < 64 || ILength < 64)
			{
				return false;
			}

			byte[] OutputReport = new byte[OLength];
			byte[] InputReport  = new byte[ILength];

			// SET START/STOP TRIGGER
			OutputReport[0] = 0x06;
			OutputReport[1] = 0x00;
			OutputReport[2] = 0x09;
			OutputReport[3] = 0x08;
			// Same header layout as the one labelled in ExecCalib: group 0x47, offset 0, a byte
			// count of 1 (LSB first), then the trigger value.
			OutputReport[4] = 0x47;
			OutputReport[5] = 0x00;
			OutputReport[6] = 0x01;
			OutputReport[7] = 0x00;
			OutputReport[8] = trig;

			bool ret = ctrl.OutputTarget(OutputReport);
			if (!ret)
			{
				return false;
			}

			ret = ctrl.InputTarget(ref InputReport);
			if (ret && (InputReport[0] == 0x05) && (InputReport[1] == 0x01))
			{
				byte Group = InputReport[3];
				byte Offset = InputReport[4];
				byte ErrorCode = InputReport[5];

				if ((Group == 0x47) && (Offset == 0x00))
				{
					ScanStartTrig = InputReport[7];
					DataType = InputReport[8];
					SpotS1 = InputReport[9];
					SpotS2 = InputReport[10];
					SpotD1 = InputReport[11];
					SpotD2 = InputReport[12];
					Sense = InputReport[13];
					Drive = InputReport[14];
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			return true;
		}
		private void DumpScanControl()
		{
		}
		/// <summary>
		/// Writes four bytes to group 0x06: CalFactor, FrameCnt little-endian and Mode. For
		/// example, FrameCnt 300 (0x012C) goes out as 0x2C, 0x01. Success needs a type 0x05/ID 0x01
		/// reply for group 0x06, offset 0.
		/// </summary>
		private bool ExecCalib(byte CalFactor, UInt16 FrameCnt, byte Mode)
		{
			// Target Check
			if (!ctrl.Target.enable)
			{
				return false;
			}

			uint OLength = ctrl.Target.Caps.OutputReportByteLength;
			uint ILength = ctrl.Target.Caps.InputReportByteLength;
			if (OLength < 64 || ILength < 64)
			{
				return false;
			}

			byte[] OutputReport = new byte[OLength];
			byte[] InputReport  = new byte[ILength];

			OutputReport[0]  = 0x06; // Command ID
			OutputReport[1]  = 0x00; // Dummy
			OutputReport[2]  = 0x0C; // Data Length LSB
			OutputReport[3]  = 0x08; // Data Length MSB
			OutputReport[4]  = 0x06; // Group
			OutputReport[5]  = 0x00; // Offset
			OutputReport[6]  = 0x04; // Byte Count LSB
			OutputReport[7]  = 0x00; // Byte Count MSB
			OutputReport[8]  = CalFactor;
			OutputReport[9]  = (byte)(FrameCnt&0xFF);  // Frame Cnt LSB
			OutputReport[10] = (byte)((FrameCnt>>8) & 0xFF); // Frame Cnt MSB
			OutputReport[11] = Mode;

			bool ret = ctrl.OutputTarget(OutputReport);
			if (!ret)
			{
				return false;
			}

			ret = ctrl.InputTarget(ref InputReport);
			if (ret && (InputReport[0] == 0x05) && (InputReport[1] == 0x01))
			{
				// Response 5, ID 1
				// actually, nop...

				byte Group = InputReport[3];
				byte Offset = InputReport[4];
				byte ErrorCode = InputReport[5];

				if ((Group == 0x06) && (Offset == 0x00))
				{
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Turns forced calibration on, sleeps WaitTime ms and turns it off; the result is the AND
		/// of both steps, and the off command is sent even when the on command failed.
		/// </summary>
		public bool ExecForceCalib(int WaitTime)
		{
			bool ret = false;
			// Target Check
			uint OLength = ctrl.Target.Caps.OutputReportByteLength;
			uint ILength = ctrl.Target.Caps.InputReportByteLength;
			if (OLength < 64 || ILength < 64)
			{
				return ret;
			}
			ret = ForceCalibOn();

			Wait(WaitTime);

			ret &= ForceCalibOff();
			return ret;
		}
		/// <summary>
		/// Sends group 0x0A, op 1, with byte 1 set to 0x02 and reads no reply, so the result only
		/// says whether the send succeeded.
		/// </summary>
		public bool ForceCalibOn()
		{
			bool ret = false;
			// Target Check
			uint OLength = ctrl.Target.Caps.OutputReportByteLength;
			uint ILength = ctrl.Target.Caps.InputReportByteLength;
			if (OLength < 64 || ILength < 64)
			{
				return ret;
			}

			byte[] OutputReport = new byte[OLength];

			OutputReport[0]  = 0x06; // Command ID
			OutputReport[1]  = 0x02; // Dummy
			OutputReport[2]  = 0x06; // Data Length LSB
			OutputReport[3]  = 0x03; // Data Length MSB
			OutputReport[4]  = 0x0A; // Group
			OutputReport[5]  = 0x01; // Op

			ret = ctrl.OutputTarget(OutputReport);
			return ret;
		}
		/// <summary>
		/// Sends op 0 with byte 1 set to 0x03 and reads a reply; a type 0x05/ID 0x03 reply with a
		/// nonzero byte 5 makes the result false. A reply with other leading bytes leaves the
		/// result of the read itself.
		/// </summary>
		public bool ForceCalibOff()
		{

			bool ret = false;
			// Target Check
			uint OLength = ctrl.Target.Caps.OutputReportByteLength;
			uint ILength = ctrl.Target.Caps.InputReportByteLength;
			if (OLength < 64 || ILength < 64)
			{
				return ret;
			}

			byte[] OutputReport = new byte[OLength];
			byte[] InputReport  = new byte[ILength];

			OutputReport[0]  = 0x06; // Command ID
			OutputReport[1]  = 0x03; // Dummy
			OutputReport[2]  = 0x06; // Data Length LSB
			OutputReport[3]  = 0x03; // Data Length MSB
			OutputReport[4]  = 0x0A; // Group
			OutputReport[5]  = 0x00; // Op

			ret = ctrl.OutputTarget(OutputReport);
			if (!ret)
			{
				return ret;
			}

			ret = ctrl.InputTarget(ref InputReport);
			if (ret && (InputReport[0] == 0x05) && (InputReport[1] == 0x03))
			{
				byte[] Response = new byte[3]{InputReport[3], InputReport[4], InputReport[5]};
				if (Response[2] != 0)
				{
					ret = false;
				}
			}
			return ret;
		}
		/// <summary>
		/// Requests Drive*Sense values from group 0x48, puts the reply chunks together by their
		/// offsets and decodes them into DCData. It needs ScanStartTrig to be 1 from the last
		/// scan-control reply.
		/// </summary>
		private bool GetDCDump()
		{
			// Target Check
			if (!ctrl.Target.enable || (ScanStartTrig != 0x01))
			{
				return false;
			}
			DumpScanControl();

			// Two bytes multiplied give at most 255*255 = 65025, which fits the two count bytes
			// sent at bytes 12 and 13.
			uint Count = (uint)Drive*(uint)Sense;
			// The number of reports expected, 26 values (52 bytes) each, rounded up: 160 values
			// give (160+25)/26 = 7.
			uint CountP = (Count+26-1)/26;
			if (Count == 0 || CountP == 0)
			{
				return false;
			}
			uint OLength = ctrl.Target.Caps.OutputReportByteLength;
			uint ILength = ctrl.Target.Caps.InputReportByteLength;
			if (OLength < 64 || ILength < 64)
			{
				return false;
			}

			byte[] OutputReport = new byte[OLength];
			byte[] InputReport  = new byte[ILength];
			// Bytes 8 to 11 hold 8 as a 32-bit little-endian value, the same base the reply
			// offsets are measured from below; bytes 12 and 13 hold Count.
			OutputReport[0] = 0x06;
			OutputReport[1] = 0x00;
			OutputReport[2] = 0x0E;
			OutputReport[3] = 0x08;
			OutputReport[4] = 0x48;
			OutputReport[5] = 0x00;
			OutputReport[6] = 0x05;
			OutputReport[7] = 0x00;
			OutputReport[8] = 0x08;
			OutputReport[9] = 0x00;
			OutputReport[10] = 0x00;
			OutputReport[11] = 0x00;
			OutputReport[12] = (byte)(Count&0xFF);
			OutputReport[13] = (byte)((Count>>8) & 0xFF);
			bool ret = ctrl.OutputTarget(OutputReport);
			if (!ret)
			{
				return false;
			}

			if (DCData != null)
			{
				DCData = null;
			}

			DCData = new short[Count];


			byte[] DAT = new byte[Count*2];

			bool Done = false;
			int RepCnt = 0;
			uint Skipped = 0;
			// Reports that do not match are skipped and reading continues until the data reaches
			// Count*2 bytes. A failed read, or more skipped reports than expected ones, fails the
			// dump.
			while (!Done)
			{
				ret = ctrl.InputTarget(ref InputReport);
				if (ret && (InputReport[0] == 0x05) && (InputReport[1] == 0x01) && (InputReport[3] == 0x48) && (InputReport[4] == 0x00))
				{
					// Response 5, ID 1, Group 0x48, Offset 0
					// DATA Offset
					byte DataLen = (byte)(InputReport[5]-4);
					uint DataOffset = ((uint)InputReport[7])|((uint)InputReport[8]<<8)|((uint)InputReport[9]<<16)|((uint)InputReport[10]<<24);
					int IOffset = ((int)DataOffset - 8) * 2;
					Done = ( (IOffset+DataLen) >= (Count*2));
					RepCnt ++;
					System.Diagnostics.Debug.Assert(DataLen == 52);
					Array.Copy(InputReport, 11, DAT, IOffset, DataLen);
				}
				else if (!ret || (++Skipped > CountP))
				{
					return false;
				}
			}
			// A dump that finished with a different number of matching reports than expected, for
			// example because an offset repeated or jumped, is rejected.
			if (RepCnt != CountP)
			{
				return false;
			}

			// Pairs are little-endian and signed: 0x34, 0x12 gives 0x1234, and 0xFF, 0xFF gives -1
			// through the Int16 cast.
			for (int I=0; I<DAT.Length; I+=2)
			{
				DCData[I>>1] = (Int16)(DAT[I+0]|(DAT[I+1]<<8));
			} 

			return true;
		}
		/// <summary>
		/// An unknown state name returns false before anything is sent. Otherwise it writes four
		/// bytes to group 0x02: the state code 0 to 3, the enable flag and time little-endian.
		/// Success needs a type 0x05/ID 0x01 reply for group 0x02, offset 0.
		/// </summary>
		public bool SetSystemState(string state, bool enable, ushort time)
		{
			// Target Check
			if (!ctrl.Target.enable)
			{
				return false;
			}

			uint OLength = ctrl.Target.Caps.OutputReportByteLength;
			uint ILength = ctrl.Target.Caps.InputReportByteLength;
			if (OLength < 64 || ILength < 64)
			{
				return false;
			}

			byte[] OutputReport = new byte[OLength];
			byte[] InputReport  = new byte[ILength];

			// SET SYSTEM CONTROL
			byte State;
			switch(state)
			{
			case "SLEEP":
				State = 0;
				break;
			case "DEBUG":
				State = 1;
				break;
			case "ACTIVE":
				State = 2;
				break;
			case "IDLE":
				State = 3;
				break;
			default:
				return false;
			}

			OutputReport[ 0] = 0x06; // Command ID
			OutputReport[ 1] = 0x00; // Dummy
			OutputReport[ 2] = 0x0C; // Data Length LSB
			OutputReport[ 3] = 0x08; // Data Length MSB
			OutputReport[ 4] = 0x02; // Group
			OutputReport[ 5] = 0x00; // Offset
			OutputReport[ 6] = 0x04; // Byte Count LSB
			OutputReport[ 7] = 0x00; // Byte Count MSB
			OutputReport[ 8] = State;
			OutputReport[ 9] = (byte)(enable?0x01:0x00);  // Enable
			OutputReport[10] = (byte)((time)       & 0xFF); // Time_ms LSB
			OutputReport[11] = (byte)((time >>  8) & 0xFF); // Time_ms MSB

			bool ret = ctrl.OutputTarget(OutputReport);
			if (!ret)
			{
				return false;
			}

			ret = ctrl.InputTarget(ref InputReport);
			if (ret && (InputReport[0] == 0x05) && (InputReport[1] == 0x01))
			{
				// Response 5, ID 1
				// actually, nop...

				byte Group = InputReport[3];
				byte Offset = InputReport[4];

				if ((Group == 0x02) && (Offset == 0x00))
				{
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Reopens the device first if the target is not enabled; the single &amp; runs all three
		/// steps even when one fails. The param byte goes out at byte 4, and no reply is read.
		/// </summary>
		public bool LPCSetConfig(byte param)
		{
			if (!ctrl.Target.enable)
			{
				bool ret = ctrl.setup() & ctrl.selectTarget(VID, PID) & ctrl.openTarget();
				if (!ret)
				{
					return false;
				}
			}
			
			uint OLength = ctrl.Target.Caps.OutputReportByteLength;
			uint ILength = ctrl.Target.Caps.InputReportByteLength;
			if (OLength < 64 || ILength < 64)
			{
				return false;
			}

			byte[] OutputReport = new byte[OLength];

			// SET SYSTEM CONTROL
			OutputReport[0]  = 0x06; // Command ID
			OutputReport[1]  = 0x06; // Dummy
			OutputReport[2]  = 0x00; // Data Length LSB
			OutputReport[3]  = 0x01; // Data Length MSB
			OutputReport[4]  = param; 
			return ctrl.OutputTarget(OutputReport);
		}
		/// <summary>
		/// Turning the mode on sets DEBUG or SLEEP, waits 1 s and starts the scan, stopping at the
		/// first failure. Turning it off stops the scan and sets ACTIVE with waits in between;
		/// there the result comes only from SetSystemState.
		/// </summary>
		private bool SetMapDataMode(bool Mode, bool Active)
		{
			bool ret = false;
			if (Mode)
			{
				ret = SetSystemState(Active?"DEBUG":"SLEEP", false, 100);
				if (!ret)
				{
					return false;
				}
				Wait(1000);
				ret = SetScanControl((byte)(Mode?0x01:0x00));
				if (!ret)
				{
					return false;
				}
			}
			else
			{
				ret = SetScanControl((byte)(Mode?0x01:0x00));
				Wait(200);
				ret = SetSystemState("ACTIVE", false, 100);
				Wait(300);
			}
			return ret;
		}
		/// <summary>
		/// Maps mode 0 to 0x00, 1 to 0x01 and anything else to 0x02. It sends group 0x3A twice,
		/// first with byte 1 set to 0x02 and then 0x03, and fails if byte 5 of a type 0x05/ID 0x03
		/// reply differs from the value sent.
		/// </summary>
		private bool REV_DSControl(Int32 mode)
		{
			// Target Check
			bool ret = false;
			uint OLength = ctrl.Target.Caps.OutputReportByteLength;
			uint ILength = ctrl.Target.Caps.InputReportByteLength;
			if (OLength < 64 || ILength < 64)
			{
				return ret;
			}

			byte[] OutputReport = new byte[OLength];
			byte[] InputReport  = new byte[ILength];

			byte Param;
			switch (mode)
			{
			case 0:
				Param = 0x00; // LuminanceMode
				break;
			case 1:
				Param = 0x01; // RawMode
				break;
			default:
				Param = 0x02; // Invalid
				break;
			}
			OutputReport[0]  = 0x06; // Command ID
			OutputReport[1]  = 0x02; // Dummy
			OutputReport[2]  = 0x06; // Data Length LSB
			OutputReport[3]  = 0x01; // Data Length MSB
			OutputReport[4]  = 0x3A; // Group 
			OutputReport[5]  = Param; 

			ret = ctrl.OutputTarget(OutputReport);
			if (!ret)
			{
				return ret;
			}

			OutputReport[0]  = 0x06; // Command ID
			OutputReport[1]  = 0x03; // Dummy
			OutputReport[2]  = 0x06; // Data Length LSB
			OutputReport[3]  = 0x01; // Data Length MSB
			OutputReport[4]  = 0x3A; // Group 
			OutputReport[5]  = Param; 

			ret = ctrl.OutputTarget(OutputReport);
			if (!ret)
			{
				return ret;
			}

			ret = ctrl.InputTarget(ref InputReport);
			if (ret && (InputReport[0] == 0x05) && (InputReport[1] == 0x03))
			{
				byte[] Response = new byte[3]{InputReport[3], InputReport[4], InputReport[5]};
				if (Response[2] != Param)
				{
					ret = false;
				}
			}
			return ret;
		}
		public void Wait(Int32 time)
		{
			System.Threading.Thread.Sleep(time);
		}
		/// <summary>
		/// Each frame reopens the device, starts a scan and waits 100 ms, then tries the dump. The
		/// first frame also sets DEBUG and runs a 3 s forced calibration. The return value counts
		/// the frames read.
		/// </summary>
		public Int32 Get(Int32 num)
		{
			Int32 Done = 0;
			if (img != null)
			{
				img = null;
			}
			img = new SensorImage[num];
	
			for (Int32 I=0; I<num; I++)
			{
				Int32 Retry = 0;
				img[I] = new SensorImage();
	
				bool ret = ctrl.setup() &&
					ctrl.selectTarget(VID, PID) &&
					ctrl.openTarget();
				if (ret)
				{
					if (I == 0)
					{
						SetSystemState("DEBUG", false, 100);
						Wait(100);
						ExecForceCalib(3000);
					}
					SetScanControl(0x01);
					Wait(100);
					// GetDCDump is tried at most five times; after the fifth failure the device is
					// set back to ACTIVE and closed, and only the frames done so far are counted.
					while (!GetDCDump())
					{
						if (++Retry >= 5)
						{
							SetSystemState("ACTIVE", false, 100);
							Wait(100);
							ctrl.closeTarget();
							return Done;
						}
					}
					Done++;
					// Sense, Drive and DataType come from the scan-control reply of this same
					// frame.
					img[I].Init(Sense, Drive, DataType);
					img[I].SetParam(Param);
					img[I].SetMap(DCData);
					// Only the last frame returns the device to ACTIVE before closing it.
					if (I == num-1)
					{
						SetSystemState("ACTIVE", false, 100);
						Wait(100);
					}
					ctrl.closeTarget();
					Wait(100);
				}
			}
			// Frames skipped because the device did not open are not counted.
			return Done;
		}
		/// <summary>
		/// Same frame loop as Get, except the first frame sets DEBUG without running the forced
		/// calibration.
		/// </summary>
		public Int32 GetNoCalib(Int32 num)
		{
			Int32 Done = 0;
			if (img != null)
			{
				img = null;
			}
			img = new SensorImage[num];
	
			for (Int32 I=0; I<num; I++)
			{
				Int32 Retry = 0;
				img[I] = new SensorImage();
	
				bool ret = ctrl.setup() &&
					ctrl.selectTarget(VID, PID) &&
					ctrl.openTarget();
				if (ret)
				{
					if (I == 0)
					{
						SetSystemState("DEBUG", false, 100);
						Wait(100);
					}
					SetScanControl(0x01);
					Wait(100);
					while (!GetDCDump())
					{
						if (++Retry >= 5)
						{
							SetSystemState("ACTIVE", false, 100);
							Wait(100);
							ctrl.closeTarget();
							return Done;
						}
					}
					Done++;
					img[I].Init(Sense, Drive, DataType);
					img[I].SetParam(Param);
					img[I].SetMap(DCData);
					if (I == num-1)
					{
						SetSystemState("ACTIVE", false, 100);
						Wait(100);
					}
					ctrl.closeTarget();
					Wait(100);
				}
			}
			return Done;
		}
		/// <summary>
		/// Opens the device with the given VID and PID and reads six frames with default
		/// parameters. It gives Check the same GetMapParam for both of its parameters, then writes
		/// the UDimg and LRimg results under out\, mode 0 for .csv names and mode 1 for .png names.
		/// </summary>
		public static void Main()
		{
			Int32 NUM = 6;

			GetMapParam Param = new GetMapParam();
			GetMap App = new GetMap(0x04DD, 0x98CA);
			App.SetParam(Param);
			App.Get(NUM);

			Check ck = new Check();
			ck.SetParam(Param, Param);
			ck.Set(App.img);
			ck.UDimg.FileOut(@"out\UD_AVE.csv", 0);
			ck.UDimg.FileOut(@"out\UD_AVE.png", 1);
			ck.UDimg.FileOut(@"out\UD_AVE.Corr.png", 1);
			ck.LRimg.FileOut(@"out\LR_AVE.csv", 0);
			ck.LRimg.FileOut(@"out\LR_AVE.png", 1);
			ck.LRimg.FileOut(@"out\LR_AVE.Corr.png", 1);
		}
	}
}
