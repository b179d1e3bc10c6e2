using System.Windows;

namespace CapTouchServiceTool
{
    /// <summary>
    /// The tool's start: App.xaml opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
