using FirstFloor.ModernUI.Windows.Controls;
using ZalvaTia.MapSky.Controls;

namespace ZalvaTia.MapSky
{
    /// <summary>
    /// 主窗口. Its title is the one ConversionWindow looks for to bring it back to the front.
    /// </summary>
    public partial class MainWindow : ModernWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            // The view model runs the licence check as it is built; it may shut the program down.
            MainViewModel mainViewModel = new MainViewModel();
            // Set through the MainViewModel type, so closing this window stops the download service.
            mainViewModel.Owner = this;
            Content = new MapSkyControl(mainViewModel) { DataContext = mainViewModel };
        }
    }
}
