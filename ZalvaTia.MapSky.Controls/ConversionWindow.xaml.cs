/*
 * Opens the data-conversion window after preparing GDAL. It makes sure GDAL's data files exist at
 * a fixed folder, copying them from the application directory on first use. It then points GDAL at
 * that folder and registers its drivers before building the view model that becomes the
 * DataContext. On close it disposes the view model and the Teigha services, then brings the window
 * with the matching title to the front.
 */
using FirstFloor.ModernUI.Windows.Controls;
using ZalvaTia.DataProcess.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace ZalvaTia.MapSky.Controls
{
    /// <summary>
    /// “数据转换”窗口
    /// </summary>
    public partial class ConversionWindow : ModernWindow
    {
        /// <summary>
        /// Created in the constructor and disposed in OnClosed.
        /// </summary>
        private Teigha.Runtime.Services _services;

        /// <summary>
        /// “数据转换”view model
        /// </summary>
        private ConversionViewModel _conversionViewModel;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="existedProjectNames">已录入项目名称</param>
        /// <param name="selectProjectName">当前选择项目名称</param>
        public ConversionWindow(IEnumerable<string> existedProjectNames, string selectProjectName = null, object objParameter = null)
        {
            this._services = new Teigha.Runtime.Services();
            this.InitializeComponent();
            string gdal_data_path = @"C:\Gdal2.1X86\gdal-data";
            // The copy only runs when the fixed folder is absent. An existing folder is used as it
            // is, even if incomplete.
            if (!Directory.Exists(gdal_data_path))
            {
                string folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Gdal2.1X86\gdal-data");
                if (!Directory.Exists(folderPath))
                {
                    ModernDialog.ShowMessage(string.Format("目录“{0}”不存在！", folderPath), "消息              ", MessageBoxButton.OK, base.Owner);
                    // Returning here skips GDAL setup and leaves the view model null, which is why
                    // OnClosed checks it for null.
                    return;
                }
                Directory.CreateDirectory(gdal_data_path);
                // Only top-level files are copied, not subfolders. File.Copy cannot clash with
                // existing files because the target folder was just created.
                foreach (string filePath in Directory.GetFiles(folderPath))
                {
                    string fileName = Path.GetFileName(filePath);
                    string newFilePath = Path.Combine(gdal_data_path, fileName);
                    File.Copy(filePath, newFilePath);
                }
            }
            // The path is set both as a process environment variable and as a GDAL config option
            // before AllRegister runs.
            Environment.SetEnvironmentVariable("GDAL_DATA", gdal_data_path);
            OSGeo.GDAL.Gdal.SetConfigOption("GDAL_DATA", gdal_data_path);
            OSGeo.GDAL.Gdal.AllRegister();
            this._conversionViewModel = new ConversionViewModel(this.conversionControl, existedProjectNames, selectProjectName, this, objParameter) { Owner = this };
            this.DataContext = this._conversionViewModel;
        }

        /// <summary>
        /// 关闭“数据转换”窗口
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(EventArgs e)
        {
            if (this._conversionViewModel != null)
            {
                this._conversionViewModel.Dispose();
            }
            this._services.Dispose();
            //转到掌图助手窗体
            foreach (Window window in Application.Current.Windows)
            {
                // The title must match exactly. Only the first matching window is activated.
                if (window.Title == "掌图助手")
                {
                    window.Activate();
                    break;
                }
            }
            base.OnClosed(e);
        }
    }
}
