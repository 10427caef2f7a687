using System.Windows.Controls;

namespace ZalvaTia.Resources
{
    /// <summary>
    /// 图片按钮：a button whose Content is its picture or text.
    /// </summary>
    public class ImageButton : Button
    {
    }
}
