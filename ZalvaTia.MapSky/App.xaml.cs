using System.Windows;

namespace ZalvaTia.MapSky
{
    /// <summary>
    /// 掌图助手. It ends with its main window: windows that are made but never shown (the dongle
    /// upgrade helper) do not keep it running.
    /// </summary>
    public partial class App : Application
    {
    }
}
