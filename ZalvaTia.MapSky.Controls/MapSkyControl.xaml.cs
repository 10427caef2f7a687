/*
 * Lists the view model's project items through a filtered collection view and accepts dropped
 * files for project creation. The constructor installs a filter that reads the filter text box,
 * and the text-changed handler reapplies it by refreshing the view. Dropped paths are screened by
 * extension and sent as an array to the view model's create command, but only while a project item
 * is selected.
 */
using Lorvatra;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// MapSkyControl.xaml 的交互逻辑
    /// </summary>
    public partial class MapSkyControl : UserControl
    {
        MainViewModel mainViewModel;
        CollectionViewSource _viewSource;
        public MapSkyControl(MainViewModel _viewModel)
        {
            InitializeComponent();

            // 启用拖放操作
            this.AllowDrop = true;
            // 添加拖放事件处理程序
            this.Drop += MapSkyControl_Drop;

            mainViewModel = _viewModel;
            _viewSource = new CollectionViewSource { Source = _viewModel.ProjectItems };
            ProjectItemListBox.ItemsSource = _viewSource.View;

            _viewSource.View.Filter = obj =>
            {
                // Matching is case-sensitive, and an empty filter keeps every item; each item is
                // cast to ProjectItem before its Name is read.
                return (obj as ProjectItem).Name.Contains(txtFilter.Text);
            };
        }

        // 拖放事件
        private void MapSkyControl_Drop(object sender, DragEventArgs e)
        {
            if (mainViewModel.SelectedProjectItem==null) 
                return;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                // 访问拖动文件的路径并进行处理

                List<string> paths = new List<string>();
                string extensionList = ".shp,.img,.tif,.jpg,.dwg";
                foreach (string path in files)
                {
                    string extension=Path.GetExtension(path);
                    // The extension is lowercased before the lookup, so "a.TIF" passes as ".tif",
                    // while "a.tiff" or a name without an extension is skipped.
                    if (!string.IsNullOrEmpty(extension) && Array.IndexOf(extensionList.Split(','), extension.ToLower()) >= 0)
                    {
                        paths.Add(path);
                    }
                }

                if (paths.Count> 0)
                {
                    // Nothing is executed when no dropped file matches the list.
                    mainViewModel.CreateSelectedProjectsCmd.Execute(paths.ToArray());
                }
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire during InitializeComponent, which runs before _viewSource is
            // assigned.
            if (_viewSource != null)
            {
                if (mainViewModel.ProjectItems.Count > 0)
                {
                    mainViewModel.ProjectItems[0].IsSelected = true;
                }
                _viewSource.View.Refresh();
            }
        }
    }
}
