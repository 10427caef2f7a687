/*
 * Hosts the administrator tools behind a dongle (the Dog object) and shows its expiry date. The
 * constructor builds each tool view once, passing most of them a shared Function wrapper of the
 * dongle, and shows the first view. The list-selection handler then swaps which cached view sits
 * in the content area. The update button opens a modal dialog using the same dongle and its ID.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Lorvatra.Safety;
using SuperDog;
using ZalvaTia.MapSky.Controls.Views.Admin;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// 管理员窗体
    /// </summary>
    public partial class AdminWindow : ModernWindow
    {
        /// <summary>
        /// Kept for the upgrade dialog opened by DogUpdateBtn_Click.
        /// </summary>
        private Dog m_dog;
        private string dogID;
        private Function func = null;
        private MakeSolution makeSolution;
        private SolyMerge solyMerge;
        private SolyReName solyReName;
        private SetProject setProject;
        private SolyToFTS solyToFTS;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="_m_dog">加密锁</param>
        /// <param name="dogExpireDate">到期时间</param>
        /// <param name="_validDays">到期前提示时间</param>
        /// <param name="_dogID">加密锁编号</param>
        public AdminWindow(Dog _m_dog, string dogExpireDate, int _validDays, string _dogID)
        {
            m_dog = _m_dog;
            dogID = _dogID;
            // One Function instance is shared by every view below except MakeSolution, which is
            // built without it.
            func = new Function(_m_dog);
            // The views are created once and reused, so each keeps its state when the user
            // switches away and back.
            makeSolution = new MakeSolution() { Owner = this };
            solyMerge = new SolyMerge(func) { Owner = this };
            solyReName = new SolyReName(func) { Owner = this };
            setProject = new SetProject(func) { Owner = this };
            solyToFTS = new SolyToFTS(func) { Owner = this };
            // The views exist before InitializeComponent and the SelectedIndex assignment, so they
            // are already set if the selection handler runs during startup.
            InitializeComponent();
            SolyToolsListBox.SelectedIndex = 0;
            MainContentControl.Content = new Frame() { Content = makeSolution };
            ((Label)this.DogExpireDate.FindName("lbExpireData")).Content = dogExpireDate;
            
            System.Windows.Controls.Label lb = (System.Windows.Controls.Label)this.DogExpireDate.FindName("lbSurplus");
            lb.Content = "（剩余" + _validDays + "天）";
            // Days at or below 31 turn the remaining-days label to the fixed colour below. For
            // example, 20 days changes the colour, while 45 days keeps the default.
            if (_validDays <= 31)
            {
                string colorValue = "#FF1D1D";
                System.Windows.Media.Color textColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorValue);
                lb.Foreground = new System.Windows.Media.SolidColorBrush(textColor);
            }


        }

        /// <summary>
        /// 列表切换事件
        /// </summary>
        private void SolyToolsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Indices 1 and 2 match no branch, so selecting them leaves the current view in place.
            int selectIndex = this.SolyToolsListBox.SelectedIndex;
            if (selectIndex == 0)
            {
                // A new Frame wraps the cached view on every switch. The view object itself is
                // never recreated.
                MainContentControl.Content = new Frame() { Content = makeSolution };
                return;
            }


            if (selectIndex == 3)
            {
                MainContentControl.Content = new Frame() { Content = solyMerge };
                return;
            }

            if (selectIndex == 4)
            {
                MainContentControl.Content = new Frame() { Content = solyReName };
                return;
            }

            if (selectIndex == 5)
            {
                MainContentControl.Content = new Frame() { Content = setProject };
                return;
            }

            if (selectIndex == 6)
            {
                MainContentControl.Content = new Frame() { Content = solyToFTS };
                return;
            }
        }

      
        /// <summary>
        /// 加密狗升级（账号方式）
        /// </summary>
        private void DogUpdateBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // ShowDialog blocks this window until the upgrade dialog closes.
            new DogUpdateWindow(m_dog, dogID) { Owner = this }.ShowDialog();
        }
    }
}
