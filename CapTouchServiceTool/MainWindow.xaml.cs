/*
 * Reads the service settings and pin-information files when the window is initialised, and closes
 * the window if either cannot be read or parsed. It then looks for the USB device by VID/PID and
 * enables the Check and View buttons only when exactly that target is found. A window-procedure
 * hook repeats this USB lookup on every device-change message. Check asks for a log file, runs
 * VersionCheck and then SensorCheck only if the version check passed, and appends results to
 * Status, which the XAML binds through DataContext. View opens a modal SensorWindow sized to the
 * screen holding this window.
 */
using System;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Runtime.InteropServices;


namespace CapTouchServiceTool
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window ,System.ComponentModel.INotifyPropertyChanged
    {
        //Usb
        const string USBSTATE_OK = "found"; 
        const string USBSTATE_NG = "not found";
        const string USBSTATE_MANY = "many";

        /// <summary>
        /// Created on the first CheckUSBConnectInfo call and then reused by every later device
        /// check and by VersionCheck.
        /// </summary>
        private SerialCommunication.USBCon ctrl=null;

        private string _USBConnectInfo;
        /// <summary>
        /// VID and PID are parsed as hexadecimal text from the settings file and passed both to
        /// selectTarget and to each GetMap.
        /// </summary>
        private UInt16 VID;
        private UInt16 PID;

        /// <summary>
        /// Expected sensor counts per AFE index; width is index 1 plus index 2 and height is index
        /// 0, so values 40, 30, 32 give width 62 and height 40.
        /// </summary>
        private int[] expAFESensorNum;
        private int expSensorWidth;
        private int expSensorHeight;

        private string _Status;

        private ServiceLog log;

        SetupFile.ErrorCodeReader ErrorCode;
        /// <summary>
        /// After initialisation GetMapNum is even and at least 2, and SaveMapNum is never larger
        /// than GetMapNum.
        /// </summary>
        private int GetMapNum;
        private int SaveMapNum;

        /// <summary>
        /// One parameter object shared by the View map, the check map and the Check instance.
        /// </summary>
        private SensorCheck.GetMapParam CommonParam;

        //Windows handle
        const int WM_DEVICECHANGE = 0x00000219/*537*/;

        //Screen of the main window
        private int ScreenLeft;
        private int ScreenTop;
        private int ScreenWidth;
        private int ScreenHeight;

        //----- event define member -----
        public string USBConnectInfo
        {
            get { return _USBConnectInfo; }
            set
            {
                // PropertyChanged is raised only when the value really changes, and object.Equals
                // also copes with null on either side.
                if (object.Equals(this._USBConnectInfo, value))
                    return;
                _USBConnectInfo = value;
                OnPropertyChanged("USBConnectInfo");
            }
        }

        public string Status
        {
            get { return _Status; }
            set
            {
                if (object.Equals(this._Status, value))
                    return;
                _Status = value;
                OnPropertyChanged("Status");
            }
        }

        private void CheckUSBConnectInfo()
        {
            if (ctrl==null)
            {
                ctrl = new SerialCommunication.USBCon();
            }
            // setup runs on every call, so each device-change message rescans devices before
            // selectTarget.
            ctrl.setup();

            int num;
            // num is only read when selectTarget fails, to tell several matching devices from
            // none.
            bool target = ctrl.selectTarget(VID, PID,out num);
            if (target)
            {
                USBConnectInfo = USBSTATE_OK;
                CheckButton.IsEnabled = true;
                ViewButton.IsEnabled = true;
            }
            else
            {
                if (num > 1)
                {
                    USBConnectInfo = USBSTATE_MANY;
                }
                else
                {
                    USBConnectInfo = USBSTATE_NG;
                }
                CheckButton.IsEnabled = false;
                ViewButton.IsEnabled = false;
            }

            // The switch reads back the property just set, giving green for found, orange for many
            // and red for anything else.
            switch(USBConnectInfo)
            {
            case USBSTATE_OK:
                USBConnectLabel.Background = System.Windows.Media.Brushes.Green;
                USBConnectLabel.Foreground = System.Windows.Media.Brushes.LightYellow;
                break;
            case USBSTATE_MANY:
                USBConnectLabel.Background = System.Windows.Media.Brushes.Orange;
                USBConnectLabel.Foreground = System.Windows.Media.Brushes.White;
                break;
            default:
                USBConnectLabel.Background = System.Windows.Media.Brushes.Red;
                USBConnectLabel.Foreground = System.Windows.Media.Brushes.White;
                break;
            }
        }

        /// <summary>
        /// Both button handlers use this guard, so their USB work runs only in the found state.
        /// </summary>
        private Boolean IsUSBReady()
        {
            return  (USBConnectInfo == USBSTATE_OK);
        }

        //----- property changed -----
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Bindings on DataContext = this refresh through this event, so Status and USBConnectInfo
        /// must be changed through their setters.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }

        //----- windows handle -----
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //----- windows handle -----
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // Hooked in Loaded because the window handle exists only from then on; until then
            // device changes are not seen.
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Any device arrival or removal triggers a full re-check; other messages return with
            // handled unchanged.
            if (msg == WM_DEVICECHANGE)
            {
                handled = true;
                CheckUSBConnectInfo();
            }
            return IntPtr.Zero;
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            //----- setup file -----
            SetupFile.SetupFileReader iniFile = new SetupFile.SetupFileReader(Properties.Settings.Default.IniFile);
            CommonParam = new SensorCheck.GetMapParam();
            if (iniFile.IsReady)
            {
                try
                {
                    // Base 16 means "04D8" becomes 0x04D8; any parse failure in this block lands
                    // in the catch below.
                    VID = Convert.ToUInt16(iniFile.DataList["VID"],16);
                    PID = Convert.ToUInt16(iniFile.DataList["PID"],16);
                    expAFESensorNum = new int[] {
                        int.Parse(iniFile.DataList["AFESensorNum0"]),
                        int.Parse(iniFile.DataList["AFESensorNum1"]),
                        int.Parse(iniFile.DataList["AFESensorNum2"])};
                    expSensorWidth = expAFESensorNum[1]+expAFESensorNum[2];
                    expSensorHeight = expAFESensorNum[0];
                    GetMapNum = int.Parse(iniFile.DataList["GetMapNum"]);
                    // Rounds the frame count to an even value of at least 2: 0 or 1 becomes 2, 5
                    // becomes 6, and 4 stays 4.
                    if (GetMapNum <= 1)
                    {
                        GetMapNum = 2;
                    }
                    else if (GetMapNum % 2 == 1)
                    {
                        GetMapNum+=1;
                    }
                    SaveMapNum = int.Parse(iniFile.DataList["SaveMapNum"]);
                    // A request of 10 saved frames with GetMapNum 6 is cut to 6, because
                    // SensorCheck logs only retrieved frames.
                    if (SaveMapNum > GetMapNum)
                    {
                        SaveMapNum = GetMapNum;
                    }
                    CommonParam.ThreshHigh = int.Parse(iniFile.DataList["ThreshHigh"]);
                    CommonParam.ThreshLow = int.Parse(iniFile.DataList["ThreshLow"]);
                    CommonParam.ThreshMerge = int.Parse(iniFile.DataList["ThreshMerge"]);
                    CommonParam.OpenRatio = double.Parse(iniFile.DataList["OpenRatio"]);
                    CommonParam.ThreshShort = double.Parse(iniFile.DataList["ThreshShort"]);
                    CommonParam.OpenConnectTH = double.Parse(iniFile.DataList["OpenConnectTH"]);
                    CommonParam.OpenDetectNum = int.Parse(iniFile.DataList["OpenDetectNum"]);
                }
                catch(Exception ex)
                {
                    MessageBox.Show("SetupFile DecodeError -- close"+ex);
                    // Returning after Close skips the error-code file, the USB check and the
                    // DataContext assignment.
                    Close();
                    return;
                }
            }
            else
            {
                MessageBox.Show("SetupFile ReadError -- close");
                Close();
                return;
            }
            //----- error code file -----
            ErrorCode = new SetupFile.ErrorCodeReader(Properties.Settings.Default.PinIniFile);
            // The error-code reader supplies every status message and the board, connect and range
            // tables used by SensorCheck.
            if (ErrorCode.IsReady==false)
            {
                MessageBox.Show("PinInformationFile ReadError -- close");
                Close();
                return;
            }
            //----- set file information -----
            Title += " (Ver"+Properties.Settings.Default.ToolVersion+")";
            //----- start -----
            CheckUSBConnectInfo();
            // Set last, so bindings first resolve only after settings and USB state are in place.
            this.DataContext = this;
        }

        private void CheckButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsUSBReady()==false)
            {
                // Appends rather than replaces, so earlier status text stays visible.
                Status+=ErrorCode.Get(SetupFile.ErrorCodeReader.ERROR_STATUS.USBCONNECT);
                return;
            }
            if (Status!="")
            {
                Status="";
            }

            // The button's colour and caption are restored on the cancel path and after the check.
            var saveColor = CheckButton.Foreground;
            string saveString = (string)CheckButton.Content;
            CheckButton.Foreground = System.Windows.Media.Brushes.Yellow;
            CheckButton.Content = "checking";
            //----- get log file -----
            if (log==null)
            {
                log = new ServiceLog();
            }
            // Cancel in the dialog ends the check before anything is written.
            if (GetSaveFileDialog(out log.FileName,log.GetDate()) != true)
            {
                CheckButton.Foreground = saveColor;
                CheckButton.Content = saveString;
                return;
            }
            // The log file is opened only after the dialog was confirmed.
            log.Open();
            if (log.IsReady==false)
            {
                MessageBox.Show("[Error] Can't Create log file\n[ "+log.FileName+" ]");
            }
            else
            {
                //----- output log -----
                log.WriteLine("[Check] Start  : "+log.GetDate());
                // The finish line and Close run whether or not the version check passed.
                if (VersionCheck())
                {
                    SensorCheck();
                }
                log.WriteLine("[Check] Finish : "+log.GetDate());
                log.Close();
            }

            CheckButton.Foreground = saveColor;
            CheckButton.Content = saveString;
        }


        /// <summary>
        /// Proposes a name such as Service_ followed by the zero-padded year, month, day,
        /// underscore and hour, minute, second; fileName is written whatever the result, so callers
        /// must test the returned value first.
        /// </summary>
        private bool? GetSaveFileDialog(out string fileName , DateTime time)
        {
            SaveFileDialog sfd = new SaveFileDialog();

            string proposal = string.Format("Service_{0:D4}{1:D2}{2:D2}_{3:D2}{4:D2}{5:D2}.log",
                time.Year,time.Month,time.Day,time.Hour,time.Minute,time.Second);
            sfd.Title = "Select log file name";
            sfd.FileName = proposal;
            sfd.DefaultExt = ".log";
            sfd.Filter = "log file|*.log|text file|*.txt|all files|*.*";
            sfd.OverwritePrompt = true;
            //ダイアログボックスを表示する
            bool? result = sfd.ShowDialog();
            fileName = sfd.FileName;

            return result;
        }

        private void ViewButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsUSBReady()==false)
            {
                Status+=ErrorCode.Get(SetupFile.ErrorCodeReader.ERROR_STATUS.USBCONNECT);
                return;
            }
            // Must run before the SensorWindow is built, since its position and size come from
            // these fields.
            GetDisplayInfo();
            var map=new SerialCommunication.GetMap(VID,PID);
            map.SetParam(CommonParam);
            // ShowDialog blocks, so configuration 2 is sent only after the sensor window closes.
            map.LPCSetConfig(0); 
            SensorWindow sensor = new SensorWindow(ScreenLeft,ScreenTop,ScreenWidth,ScreenHeight,map);
            sensor.ShowDialog();
            map.LPCSetConfig(2);
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            Status = "";
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        //
        // Check
        //
        private bool VersionCheck()
        {
            // Starts false and is combined with &=, so any failed query or count mismatch yields
            // false, as does a failed open.
            bool rt=false;
            //get version
            var version=new SerialCommunication.GetVersion(ctrl);
            // The target is closed again before logging, so SensorCheck's own GetMap gets the
            // device.
            if (version.ctrl.openTarget())
            {
                rt =  version.GetDBEVersion();
                rt &= version.GetM3Version();
                rt &= version.GetAFEStatus();
                byte[] afeStatus = version.GetAFENum();
                version.ctrl.closeTarget();

                log.WriteLine("[Version details]");
                log.WriteLine("NXP Version   : "+version.M3Version);
                log.WriteLine("ARM Version   : "+version.ARMVersion);
                log.WriteLine("ARM1 Revision : "+version.ARM1Version);
                log.WriteLine("ARM2 Revision : "+version.ARM2Version);
                log.WriteLine("H/W Version   : "+version.HWVersion);
                log.WriteLine("Param Version : "+version.ParamVersion);
                log.WriteLine("LPC Version   : "+version.LPCVersion);
                //
                //check AFE
                // IC301:byte[1],IC201:byte[0],byte[2]
                //
                bool boardNG=(afeStatus[0]!=expSensorHeight);
                bool connectNG=((afeStatus[1]+afeStatus[2]) != expSensorWidth);
                rt &= !connectNG & !boardNG;
                if (connectNG)
                {
                    // Both counts zero gives the connect error; a partial count such as 30 and 0
                    // against 30 and 32 gives the unknown error plus both figures.
                    if ((afeStatus[1]==0) && (afeStatus[2]==0))
                    {
                        Status+=ErrorCode.Get(SetupFile.ErrorCodeReader.ERROR_STATUS.DBEAFE_CONNECT);
                    }
                    else
                    {
                        Status+=ErrorCode.Get(SetupFile.ErrorCodeReader.ERROR_STATUS.UNKNOWN);
                    }
                    Status+=string.Format("SensorNum in Nicolaia board\r\n");
                    Status+=string.Format("IC201={0}(exp:{1})\r\n",afeStatus[2],expAFESensorNum[2]);
                    Status+=string.Format("IC301={0}(exp:{1})\r\n",afeStatus[1],expAFESensorNum[1]);
                }
                if (boardNG)
                {
                    Status+=ErrorCode.Get(SetupFile.ErrorCodeReader.ERROR_STATUS.UNKNOWN);
                    Status+=string.Format("SensorNum in Astraea board\r\nIC201={0}(exp:{1})\r\n",afeStatus[0],expAFESensorNum[0]);
                }
            }
            else
            {
                Status+=ErrorCode.Get(SetupFile.ErrorCodeReader.ERROR_STATUS.USBCONNECT);
            }
            // Status was cleared at the start of the check, so this writes only the version
            // section and its errors.
            log.Write(Status);
            return rt;
        }

        private void SensorCheck()
        {
            string erStr="";
            var map=new SerialCommunication.GetMap(VID,PID);
            map.SetParam(CommonParam);
            Status+="----- Sensor Check -----\r\n";
            // getNum is the number of frames actually retrieved; only an exact match runs the
            // short and open analysis.
            int getNum = map.GetNoCalib(GetMapNum);
            bool getNumStatus = (GetMapNum == getNum);
            bool shortError=false;
            bool openError=false;
            if (getNumStatus)
            {
                log.WriteLine("[Sensor details]");
                int idx;
                // Only the first SaveMapNum frames are logged, although all GetMapNum frames are
                // analysed.
                for (idx=0;idx<SaveMapNum;idx++)
                {
                    log.WriteMap(idx,map.img[idx]);
                }
            
                SensorCheck.Check check=new SensorCheck.Check();
                // The same parameter object is passed for both arguments.
                check.SetParam(CommonParam,CommonParam);
                check.Set(map.img);
            
                check.MakeList(
                    ErrorCode.BoardTable,
                    ErrorCode.ConnectTable,
                    ErrorCode.RangeTable);
                shortError = check.ShortError;
                openError = check.OpenError;
            
            
                if (shortError)
                {
                    erStr += ErrorCode.GetShortError(check.ShortErrorList);
                }
                if (openError)
                {
                    erStr += ErrorCode.GetOpenError(check.OpenErrorList);
                }
            }
            else
            {
                log.WriteLine("[Sensor details]");
                // On a shortfall every retrieved frame is logged, ignoring SaveMapNum, followed by
                // a message with the received and required counts.
                for (int i=0;i<getNum;i++)
                {
                    log.WriteMap(i,map.img[i]);
                }
                erStr = string.Format("Get {0} frame. But required {1} frame.\r\n",getNum,GetMapNum);
            }
            //
            //---------------------
            //
            if (erStr == "")
            {
                // An empty erStr means no short error, no open error and no frame shortfall.
                Status += "OK\r\n";

                log.WriteLine("Sensor check : OK");
            }
            else
            {
                Status += erStr;

                log.WriteLine("Sensor check : NG");
                // The error text goes into the log here, and again when the whole Status is
                // written afterwards.
                log.Write(erStr);
            }
            //
            //---------------------
            //
            log.Write(Status);
        }

        private void StatusBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the newest appended status line in view.
            StatusBox.ScrollToEnd();
        }

        private void GetDisplayInfo()
        {
            // Stays zero if no screen contains the window's top-left corner.
            ScreenLeft=ScreenTop=0;
            ScreenWidth=ScreenHeight=0;
            foreach(var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var bounds = screen.Bounds;
                // When several screens contain the corner, the last one in AllScreens wins.
                if ((bounds.X <= TopWindow.Left && TopWindow.Left < bounds.X + bounds.Width) &&
                    (bounds.Y <= TopWindow.Top && TopWindow.Top < bounds.Y + bounds.Height))
                {
                    ScreenLeft = bounds.X;
                    ScreenTop = bounds.Y;
                    ScreenWidth = bounds.Width;
                    ScreenHeight = bounds.Height;
                }
            }
        }

    }
}
