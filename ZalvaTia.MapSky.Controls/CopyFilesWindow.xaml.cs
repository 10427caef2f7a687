using FirstFloor.ModernUI.Windows.Controls;
using System.IO;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// 导入数据与已有图层同名时的处理窗口：replace or skip, optionally for the rest of the batch.
    /// DialogResult true applies the choice; closing the window skips this file only.
    /// </summary>
    public partial class CopyFilesWindow : ModernWindow
    {
        public enum HandleOptions { replace, skip }

        public HandleOptions _handleOption;
        public bool _isSameOption;

        /// <param name="existingFilePath">已有图层的文件路径</param>
        /// <param name="isSameOption">“其余同名数据执行相同操作”的初始勾选</param>
        public CopyFilesWindow(string existingFilePath, bool isSameOption)
        {
            InitializeComponent();
            txtFileName.Text = string.Format("已存在数据“{0}”，是否替换？", Path.GetFileName(existingFilePath));
            sameCheckBox.IsChecked = isSameOption;
            replaceBtn.Click += (sender, e) => Choose(HandleOptions.replace);
            skipBtn.Click += (sender, e) => Choose(HandleOptions.skip);
        }

        private void Choose(HandleOptions handleOption)
        {
            _handleOption = handleOption;
            _isSameOption = sameCheckBox.IsChecked == true;
            DialogResult = true;
        }
    }
}
