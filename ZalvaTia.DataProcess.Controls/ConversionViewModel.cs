/*
 * Drives a screen that converts a list of data files into packages under the "Datas" folder beside
 * the program. The user picks files and a project name, then ConvertFiles runs each file in turn
 * on a thread-pool task. ConvertFile opens a layer conversion, fills its config and calls
 * ConvertToSoly, which reports back through ReportProgress. IsConverting locks the select and
 * convert commands for the whole run. One CancellationTokenSource per run is shared by the Cancel
 * command, Dispose and the running conversion.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Lorvatra;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZalvaTia.DataProcess.Conversions;

namespace ZalvaTia.DataProcess.Controls
{
    /// <summary>
    /// “数据转换”view model: converts the chosen files one after another into packages
    /// "layer@project.soly" of the work folder Datas, on a background task.
    /// </summary>
    public class ConversionViewModel : BaseViewModel, IDisposable
    {
        private string _projectName;
        /// <summary>
        /// The default level range is 10 to 18, that is, 9 zoom levels.
        /// </summary>
        private int _minLevel = 10;
        private int _maxLevel = 18;
        private bool _useFastMode;
        private int _progress;
        private string _status;
        private bool _isConverting;
        /// <summary>
        /// Replaced at the start of every run. It is set before IsConverting becomes true, so
        /// Cancel finds it non-null whenever a run is active.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <param name="objParameter">the string[] of file paths to convert, or null</param>
        public ConversionViewModel(ConversionControl conversionControl, IEnumerable<string> existedProjectNames, string selectProjectName, Window window, object objParameter)
        {
            Owner = window;
            ProjectNames = existedProjectNames.ToList();
            _projectName = selectProjectName;
            // Any parameter that is not a string array, null included, starts the list empty.
            FilePaths = new ObservableCollection<string>(objParameter as string[] ?? new string[0]);
            SelectFilesCmd = new DelegateCommand { ExecuteCommand = SelectFiles, CanExecuteCommand = o => !IsConverting };
            ConvertCmd = new DelegateCommand { ExecuteCommand = ConvertFiles, CanExecuteCommand = o => !IsConverting };
            // This command has no CanExecute, so it stays enabled during a run; that is how a run
            // gets cancelled.
            CancelCmd = new DelegateCommand { ExecuteCommand = Cancel };
            conversionControl.DataContext = this;
        }

        public ObservableCollection<string> FilePaths { get; }

        /// <summary>已有的地图名称</summary>
        public List<string> ProjectNames { get; }

        /// <summary>地图名称：an existing one or a new one</summary>
        public string ProjectName
        {
            get { return _projectName; }
            set { _projectName = value; OnPropertyChanged(nameof(ProjectName)); }
        }

        public int MinLevel
        {
            get { return _minLevel; }
            set { _minLevel = value; OnPropertyChanged(nameof(MinLevel)); }
        }

        public int MaxLevel
        {
            get { return _maxLevel; }
            set { _maxLevel = value; OnPropertyChanged(nameof(MaxLevel)); }
        }

        public bool UseFastMode
        {
            get { return _useFastMode; }
            set { _useFastMode = value; OnPropertyChanged(nameof(UseFastMode)); }
        }

        /// <summary>Progress of the file being converted, out of 100.</summary>
        public int Progress
        {
            get { return _progress; }
            set { _progress = value; OnPropertyChanged(nameof(Progress)); }
        }

        public string Status
        {
            get { return _status; }
            set { _status = value; OnPropertyChanged(nameof(Status)); }
        }

        public bool IsConverting
        {
            get { return _isConverting; }
            set
            {
                _isConverting = value;
                OnPropertyChanged(nameof(IsConverting));
                // Raising CanExecuteChanged here disables the select and convert buttons as soon
                // as a run starts, so a second run cannot overlap the first.
                SelectFilesCmd.RaiseCanExecuteChanged();
                ConvertCmd.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand SelectFilesCmd { get; }

        public DelegateCommand ConvertCmd { get; }

        public DelegateCommand CancelCmd { get; }

        /// <summary>The picked files replace the list.</summary>
        private void SelectFiles(object obj)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "请选择要转换的数据",
                Filter = "数据文件|*.shp;*.img;*.tif;*.jpg;*.dwg",
                Multiselect = true
            };
            if (dialog.ShowDialog(Owner) == true)
            {
                FilePaths.Clear();
                foreach (string fileName in dialog.FileNames)
                {
                    FilePaths.Add(fileName);
                }
            }
        }

        private async void ConvertFiles(object obj)
        {
            // The name is trimmed first, so a name of only spaces counts as missing.
            string project = ProjectName?.Trim();
            if (FilePaths.Count == 0 || string.IsNullOrEmpty(project))
            {
                ModernDialog.ShowMessage("请选择数据并填写地图名称！", "消息", MessageBoxButton.OK, Owner);
                return;
            }
            // The settings are copied into locals before the first await, so editing them on
            // screen during a run does not change the files still queued.
            int minLevel = MinLevel;
            int maxLevel = MaxLevel;
            bool useFastMode = UseFastMode;
            // The local copy keeps this run bound to its own source even though the field is
            // replaced by a later run.
            CancellationTokenSource cancellation = _cancellationTokenSource = new CancellationTokenSource();
            IsConverting = true;
            try
            {
                // The loop walks a snapshot of the list, so changes to FilePaths during a run
                // cannot break the enumeration. Cancellation is checked only between files;
                // stopping inside a file is left to ConvertToSoly.
                foreach (string path in FilePaths.ToList())
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        break;
                    }
                    Status = "正在转换：" + Path.GetFileName(path);
                    Progress = 0;
                    // Awaiting the task rethrows any exception from ConvertFile here, so the first
                    // failing file stops the remaining files and lands in the catch.
                    await Task.Run(() => ConvertFile(path, project, minLevel, maxLevel, useFastMode, cancellation));
                }
                Status = cancellation.IsCancellationRequested ? "已取消" : "转换完成";
            }
            catch (Exception ex)
            {
                Status = "转换失败";
                ModernDialog.ShowMessage(ex.Message, "转换异常", MessageBoxButton.OK, Owner);
            }
            finally
            {
                // The commands are unlocked on success, on cancellation and on failure alike.
                IsConverting = false;
            }
        }

        private void ConvertFile(string path, string project, int minLevel, int maxLevel, bool useFastMode, CancellationTokenSource cancellation)
        {
            ILayerConversion conversion = LayerConversion.OpenFile(path) ?? throw new InvalidOperationException($"无法打开数据“{path}”");
            string outPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Datas", $"{Path.GetFileNameWithoutExtension(path)}@{project}.soly");
            conversion.Config.OutPath = outPath;
            conversion.Config.MinLevel = minLevel;
            conversion.Config.MaxLevel = maxLevel;
            conversion.Config.UseFastMode = useFastMode;
            conversion.ConvertToSoly(outPath, minLevel, maxLevel, ReportProgress, cancellation, conversion);
        }

        /// <summary>
        /// Runs on the conversion's worker thread. Integer division truncates the percentage: 37 of
        /// 50 gives 74, 1 of 3 gives 33, and a maxValue of 0 gives 0 rather than dividing by zero.
        /// </summary>
        private void ReportProgress(string description, int value, int maxValue)
        {
            Progress = maxValue > 0 ? value * 100 / maxValue : 0;
        }

        /// <summary>Cancels a running conversion; otherwise closes the window.</summary>
        private void Cancel(object obj)
        {
            if (IsConverting)
            {
                _cancellationTokenSource.Cancel();
                Status = "正在取消…";
            }
            else
            {
                Close(obj);
            }
        }

        /// <summary>
        /// Only signals cancellation to a running conversion; with no run started, the field is
        /// null and nothing happens.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
        }
    }
}
