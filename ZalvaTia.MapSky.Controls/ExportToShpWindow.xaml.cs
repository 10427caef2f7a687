/*
 * Hosts the export dialog. It builds the view model from the project name and layer items, sets
 * itself as Owner so Confirm and Cancel can set DialogResult, and binds the view model as
 * DataContext.
 */
using FirstFloor.ModernUI.Windows.Controls;
using System.Collections.Generic;
using System.Windows;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// 导出为shp窗口
    /// </summary>
    public partial class ExportToShpWindow : ModernWindow
    {
        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="layerItems"></param>
        public ExportToShpWindow(string projectName, IEnumerable<LayerItem> layerItems)
        {
            InitializeComponent();
            _viewModel = new ExportToShpViewMode(projectName, layerItems) { Owner = this };
            DataContext = _viewModel;
        }

        private ExportToShpViewMode _viewModel;
    }
}
