/*
 * Code-behind of the conversion screen; its constructor only loads the content defined in XAML.
 */
using System.Windows.Controls;

namespace ZalvaTia.DataProcess.Controls
{
    /// <summary>
    /// “数据转换”界面
    /// </summary>
    public partial class ConversionControl : UserControl
    {
        public ConversionControl()
        {
            InitializeComponent();
        }
    }
}
