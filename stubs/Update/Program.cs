// Stand-in for the maker's update tool, written for this project. The real tool asks the maker's
// update service, which cannot be had here, so it finds no update. It is started as
// "update.exe "<program path>" <show message>"; every argument but the last is the path. Only
// when the last argument is True does it say that there is no update.
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Update
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                return;
            }
            string softwarePath = string.Join(" ", args, 0, args.Length - 1);
            bool.TryParse(args[args.Length - 1], out bool showMessage);
            string version = FileVersionInfo.GetVersionInfo(softwarePath).ProductVersion;
            if (showMessage)
            {
                MessageBox.Show($"当前版本 {version} 已是最新版本。", "检查更新");
            }
        }
    }
}
