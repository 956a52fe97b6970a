using System.Windows;

namespace MeterUP
{
    /// <summary>
    /// App.xaml 的交互逻辑：启动时打开 MainWindow
    /// </summary>
    public partial class App : Application
    {
    }
}
