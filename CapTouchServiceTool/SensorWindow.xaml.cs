/*
 * Shows two sensor frames from a SerialCommunication.GetMap object as one left-right mirrored
 * bitmap in a borderless, maximized, topmost WPF window. Space fetches and redraws the frames,
 * mouse movement maps the pointer back to sensor cells and shows both frames' raw values, and S
 * writes every frame to a log file picked in a save dialog. Image and Info are bound through
 * DataContext = this and raise PropertyChanged so the XAML refreshes. MapWidth and MapHeight are
 * set only by GetDCMap and read by the mouse handler, so before the first draw every pointer
 * position maps to X = -1 and both values read 0.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using Drawing = System.Drawing;

namespace CapTouchServiceTool
{
    /// <summary>
    /// SensorWindow.xaml に対するインタラクション ロジック
    /// </summary>
    public partial class SensorWindow : Window, INotifyPropertyChanged
    {
        BitmapSource _Image = null;
        /// <summary>
        /// Set only by ToWPFBitmap; the setter raises PropertyChanged("Image") so the bound image
        /// control redraws.
        /// </summary>
        public BitmapSource Image
        {
            get { return _Image; }
            set
            {
                _Image = value;
                OnPropertyChanged("Image");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }


        string _Info = null;
        /// <summary>
        /// Text built on every mouse move for InfoLabel; bound the same way as Image.
        /// </summary>
        public string Info
        {
            get { return _Info; }
            set
            {
                _Info = value;
                OnPropertyChanged("Info");
            }
        }

        /// <summary>
        /// Both GetDCMap and the mouse handler index img[0] and img[1], so img needs at least two
        /// entries once either has run.
        /// </summary>
        SerialCommunication.GetMap Map;
        int MapWidth;
        int MapHeight;

        /// <summary>
        /// Position and size are applied before InitializeComponent, and Width and Height are later
        /// used to center Usage and to scale mouse positions into map cells.
        /// </summary>
        public SensorWindow(int x, int y, int w, int h, SerialCommunication.GetMap m)
        {
            Left = x;
            Top = y;
            Width = w;
            Height = h;
            Map = m;
            MapWidth = 0;
            MapHeight = 0;
            InitializeComponent();
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            Topmost = true;

            // Centers the usage panel; for example, Width 1920 and a 400-wide panel give a left
            // edge of 960 - 200 = 760.
            Canvas.SetLeft(Usage, Width/2 - Usage.ActualWidth/2);
            Canvas.SetTop(Usage, Height/2 - Usage.ActualHeight/2);
            Usage.Visibility = System.Windows.Visibility.Visible;
        }


        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    {
                        Close();
                        break;
                    }
                case Key.Space:
                    {
                        GetDCMap();
                        break;
                    }
                case Key.I:
                    {
                        if (Usage.Visibility == System.Windows.Visibility.Visible)
                            Usage.Visibility = System.Windows.Visibility.Hidden;
                        else
                            Usage.Visibility = System.Windows.Visibility.Visible;
                        break;
                    }
                case Key.V:
                    {
                        if (InfoLabel.Visibility == System.Windows.Visibility.Visible)
                            InfoLabel.Visibility = System.Windows.Visibility.Hidden;
                        else
                            InfoLabel.Visibility = System.Windows.Visibility.Visible;
                        break;
                    }
                case Key.S:
                    {
                        // Saving is allowed only with exactly two frames, both ready, so a log
                        // never holds a partly filled map.
                        if (Map.img.Length == 2 && Map.img[0].SensorMapReady && Map.img[1].SensorMapReady)
                            SaveLogFile();
                        break;
                    }
            }
        }

        private bool GetDCMap()
        {
            // The order is a priority: at each pixel the first entry found in either frame wins,
            // and a pixel matching no entry keeps the bitmap's initial value.
            System.Drawing.Color[] CCOn = new System.Drawing.Color[]
            {
                System.Drawing.Color.Red , System.Drawing.Color.CornflowerBlue ,
                System.Drawing.Color.Orange , System.Drawing.Color.Coral ,
                System.Drawing.Color.LightGray , System.Drawing.Color.Blue ,
                System.Drawing.Color.White // OFFマップが白なので 誤判断防止としてOFFマップも探させる為のダミー
            };

            // Nothing is redrawn unless GetNoCalib(2) brought both frames. The current picture
            // stays as it is.
            if (Map.GetNoCalib(2) != 2)
                return false;

            // Both frames must be ready before ConvertImage and ColorMap are used.
            if (!Map.img[0].SensorMapReady || !Map.img[1].SensorMapReady)
                return false;

            Map.img[0].ConvertImage();
            Map.img[1].ConvertImage();

            // DataDirection picks which axis is horizontal; for example, Sense 15 and Drive 20
            // give 16 x 20 when false and 20 x 16 when true.
            if (!Map.img[0].DataDirection)
            {
                MapWidth = Map.img[0].Sense + 1;
                MapHeight = Map.img[0].Drive;
            }
            else
            {
                MapWidth = Map.img[0].Drive;
                MapHeight = Map.img[0].Sense + 1;
            }

            using (Drawing.Bitmap bmp = new Drawing.Bitmap(MapWidth, MapHeight))
            {
                for (int y = 0; y < MapHeight; y++)
                {
                    for (int x = 0; x < MapWidth; x++)
                    {
                        // With MapWidth 16, output column 0 reads source column 15, so the image
                        // is mirrored.
                        int ux = MapWidth - 1 - x; // 左右反転

                        System.Drawing.Color p1 = GetPixel(0, ux, y);
                        System.Drawing.Color p2 = GetPixel(1, ux, y);

                        for (int i = 0; i < CCOn.Length; i++)
                        {
                            if (p1 == CCOn[i] || p2 == CCOn[i])
                            {
                                bmp.SetPixel(x, y, CCOn[i]);
                                break;
                            }
                        }
                    }
                }
                // The WPF copy is made inside the using block, before the GDI+ bitmap is disposed.
                ToWPFBitmap(bmp);
            }
            return true;
        }

        /// <summary>
        /// Returns White for a cell beyond this frame's size, so the smaller frame can match only
        /// the White entry unless the other frame has a higher-priority color there; negative
        /// coordinates are not checked, so callers keep x and y at 0 or above.
        /// </summary>
        private System.Drawing.Color GetPixel(int no, int x, int y)
        {
            int width = Map.img[no].Width;
            int height = Map.img[no].Height;

            if (x > width - 1 || y > height - 1)
                return System.Drawing.Color.White;

            return Map.img[no].ColorMap[x, y];
        }

        // 各MapをBitmapSourceに変換する
        public void ToWPFBitmap(Bitmap bmp)
        {
            // The bitmap goes through an in-memory BMP; the stream is rewound so the decoder reads
            // from the start, and OnLoad decodes it fully so the frame stays valid after the
            // stream is disposed.
            using (System.IO.Stream stream = new System.IO.MemoryStream())
            {
                bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                Image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        /// <summary>
        /// Cancelling the dialog leaves without opening a file; the chosen path goes straight into
        /// log.FileName through the out parameter.
        /// </summary>
        private void SaveLogFile()
        {
            ServiceLog log = new ServiceLog();

            // SFDで名前とパスを一緒に返してくれるんだね(^^ゞ
            if (GetSaveFileDialog(out log.FileName, log.GetDate()) != true)
                return;

            log.Open();

            // A log that fails to open is reported with its path and nothing is written.
            if (!log.IsReady)
            {
                MessageBox.Show("[Error] Can't Create log file\n[ " + log.FileName + " ]");
                return;
            }

            log.WriteLine("[Dump] Start  : " + log.GetDate());

            log.WriteLine("[Sensor details]");

            // Each entry of img is written, in index order, between the start and finish
            // timestamps.
            for (int i = 0; i < Map.img.Length; i++)
            {
                log.WriteMap(i, Map.img[i]);
            }

            log.WriteLine("[Dump] Finish : " + log.GetDate());

            log.Close();
        }

        private bool? GetSaveFileDialog(out string fileName, DateTime time)
        {
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();
            // The default name is built from the given time as a four-digit year and two-digit
            // month, day, hour, minute and second, each zero-padded.
            string defaultFileName = string.Format("Service_{0:D4}{1:D2}{2:D2}_{3:D2}{4:D2}{5:D2}.View.log",
                                                    time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second);

            sfd.Title = "Select log file name";
            sfd.FileName = defaultFileName;
            sfd.DefaultExt = ".log";
            sfd.Filter = "log file|*.log|text file|*.txt|all files|*.*";
            sfd.OverwritePrompt = true;

            bool? result = sfd.ShowDialog();
            // fileName is assigned even when the dialog is cancelled; callers must check the
            // returned value.
            fileName = sfd.FileName;
            return result;
        }

        private void SensorWnd_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender == null)
                return;

            System.Windows.Point pt = e.GetPosition(this);
            System.Windows.Point ConvPt = new System.Windows.Point();

            // calc。左右反転？
            ConvPt.X = (int)(MapWidth - 1 - (pt.X / Width * MapWidth));
            ConvPt.Y = (int)(pt.Y / Height * MapHeight);

            int d1 = 0;
            int d2 = 0;

            // Each frame is bounds-checked separately, so a cell outside one frame shows 0 for
            // that frame and the real value for the other.
            if (Map != null && Map.img != null &&
                Map.img[0].SensorMapReady && Map.img[1].SensorMapReady &&
                ConvPt.X >= 0 && ConvPt.Y >= 0)
            {
                if (ConvPt.X <= Map.img[0].Width - 1 && ConvPt.Y <= Map.img[0].Height - 1)
                    d1 = Map.img[0].SensorMap[(int)ConvPt.X, (int)ConvPt.Y];

                if (ConvPt.X <= Map.img[1].Width - 1 && ConvPt.Y <= Map.img[1].Height - 1)
                    d2 = Map.img[1].SensorMap[(int)ConvPt.X, (int)ConvPt.Y];
            }

            Info = string.Format("mouse : ({0},{1})\nsensor : ({2},{3})\nmap[0] = {4}\nmap[1] = {5}",
                                    pt.X, pt.Y, ConvPt.X, ConvPt.Y, d1, d2);

            // The label flips to the pointer's left when it would run past the right edge, and
            // sits above the pointer unless it is too close to the top, where it moves below.
            if (pt.X + InfoLabel.ActualWidth > Width)
                Canvas.SetLeft(InfoLabel, pt.X - InfoLabel.ActualWidth);
            else
                Canvas.SetLeft(InfoLabel, pt.X);

            if (pt.Y < InfoLabel.ActualHeight)
                Canvas.SetTop(InfoLabel, pt.Y + InfoLabel.ActualHeight);
            else
                Canvas.SetTop(InfoLabel, pt.Y - InfoLabel.ActualHeight);
        }
    }
}
