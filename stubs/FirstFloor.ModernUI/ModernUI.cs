// Stand-in for FirstFloor.ModernUI (ModernUI.WPF), written for this project from its callers: the
// modern window and button are plain WPF ones, and the dialog is the plain message box.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Windows.Controls")]

namespace FirstFloor.ModernUI.Windows.Controls
{
    public class ModernWindow : Window
    {
    }

    public class ModernDialog : ModernWindow
    {
        public static MessageBoxResult ShowMessage(string text, string title, MessageBoxButton button, Window owner = null)
        {
            return owner == null ? MessageBox.Show(text, title, button) : MessageBox.Show(owner, text, title, button);
        }
    }

    public class ModernButton : Button
    {
    }
}
