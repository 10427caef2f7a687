/*
 * Lets the user pick two or more .soly packages and an output path, then merges them on a worker
 * thread with progress and cancellation. The start handler checks the input and the login, then
 * runs Merge through Task.Run. Merge copies the first package to the output with CopySoly and
 * opens that copy with the password GetPassWords gives for the output path. It then passes each
 * further package to MergeSoly over that one connection. The cancel button reaches the current run
 * only through the token-source field, which each start replaces.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;
using ZalvaTia.Login;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaTia.MapSky.Controls.Views.Admin
{
    /// <summary>
    /// 数据合并：merges several .soly packages into a new one. The output starts as a re-keyed copy
    /// of the first package, and each other package is merged into it by Function.MergeSoly.
    /// </summary>
    public partial class SolyMerge : UserControl
    {
        private Function functionModel;
        /// <summary>
        /// Null until the first start, so pressing cancel before any merge does nothing.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// 窗体
        /// </summary>
        public Window Owner { get; set; }

        public SolyMerge(Function _functionModel)
        {
            this.functionModel = _functionModel;
            InitializeComponent();
            this.selectSoly.Click += SelectSoly_Click;
            this.clearBtn.Click += (sender, e) => solyListBox.Items.Clear();
            this.selectOutBtn.Click += SelectOutBtn_Click;
            this.startBtn.Click += StartBtn_Click;
            this.cancelBtn.Click += (sender, e) => cancellationTokenSource?.Cancel();
        }

        private void SelectSoly_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog { Title = "请选择要合并的数据", Filter = "*.soly|*.soly", Multiselect = true };
            if (fileDialog.ShowDialog().Value)
            {
                // Paths already in the list are skipped, so picking the same file twice lists it
                // once; paths are compared as exact strings.
                foreach (var file in fileDialog.FileNames.Where(f => !solyListBox.Items.Contains(f)))
                {
                    solyListBox.Items.Add(file);
                }
            }
        }

        private void SelectOutBtn_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fileDialog = new SaveFileDialog { Title = "请选择合并后的数据", Filter = "*.soly|*.soly" };
            if (fileDialog.ShowDialog().Value)
            {
                txtOutPath.Text = fileDialog.FileName;
            }
        }

        private async void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            List<string> files = solyListBox.Items.Cast<string>().ToList();
            string outPath = txtOutPath.Text;
            if (files.Count < 2)
            {
                ModernDialog.ShowMessage("请选择至少两个Soly数据！", "消息              ", MessageBoxButton.OK, Owner);
                return;
            }
            if (string.IsNullOrEmpty(outPath))
            {
                ModernDialog.ShowMessage("请选择输出路径！", "消息              ", MessageBoxButton.OK, Owner);
                return;
            }
            // The run keeps its own reference to the source, so the worker and the final message
            // use this run's token even if the field is replaced later.
            CancellationTokenSource cts = cancellationTokenSource = new CancellationTokenSource();
            // Created here on the UI thread, so reports from the worker are posted back to it and
            // can set the bar.
            IProgress<int> progress = new Progress<int>(value => progressBar.Value = value);
            // The bar counts packages: the copy of the first one reports 1 and package i reports i
            // + 1, so three files end at 3.
            progressBar.Maximum = files.Count;
            progressBar.Value = 0;
            startBtn.IsEnabled = false;
            try
            {
                LoginHelper.LoginValid(Owner);
                await Task.Run(() => Merge(files, outPath, cts, progress));
                // A cancelled merge returns normally, so the message is chosen from the token's
                // state rather than from an exception.
                ModernDialog.ShowMessage(cts.IsCancellationRequested ? "已取消" : "合并完成", "消息              ", MessageBoxButton.OK, Owner);
            }
            catch (Exception ex)
            {
                ModernDialog.ShowMessage(ex.Message, "异常消息              ", MessageBoxButton.OK, Owner);
            }
            finally
            {
                // Runs after both success and failure, so the button always comes back.
                startBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// A cancelled merge leaves an incomplete output, which is deleted.
        /// </summary>
        private void Merge(List<string> files, string outPath, CancellationTokenSource cts, IProgress<int> progress)
        {
            functionModel.CopySoly(files[0], outPath);
            progress.Report(1);
            using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data source = {0}", outPath)))
            {
                conn.SetPassword(functionModel.GetPassWords(outPath));
                conn.Open();
                // Cancellation is checked between packages, so a package already handed to
                // MergeSoly is passed the source itself.
                for (int i = 1; i < files.Count && !cts.IsCancellationRequested; i++)
                {
                    functionModel.MergeSoly(conn, files[i], cts);
                    progress.Report(i + 1);
                }
            }
            if (cts.IsCancellationRequested)
            {
                // The delete comes after the using block because the connection must be closed
                // first; otherwise the file would still be held open.
                File.Delete(outPath);
            }
        }
    }
}
