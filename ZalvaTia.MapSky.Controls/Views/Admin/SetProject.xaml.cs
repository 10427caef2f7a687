/*
 * Lets a user pick password-protected SQLite files with the .soly extension, shows which WKT
 * coordinate-system text each one stores in its metadata table, and then overwrites that WKT in
 * all of them with the text of a chosen .prj file. SelectSoly_Click fills three shared
 * collections: solyList holds the full paths of files that opened, solyWktDc groups file names
 * under the WKT they stored, and errorList holds names of files that could not be read.
 * SolyWktList redraws the display from those collections, and SolyNameDelete removes entries
 * through hyperlinks in that display. StartBtn_Click only writes once at least one file and a .prj
 * file have both been chosen.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;
using Lorvatra;
using Lorvatra.Soly;
using ZalvaTia.Login;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalvaTia.MapSky.Controls.Views.Admin
{
    /// <summary>
    /// SetProject.xaml 的交互逻辑
    /// </summary>
    public partial class SetProject : UserControl
    {
        /// <summary>
        /// Supplies the password for each .soly path through GetPassWords, both when reading and
        /// when writing.
        /// </summary>
        private Function functionModel;
        public DelegateCommand SolyNameDeleteCmd { get; private set; }
        /// <summary>
        /// 窗体
        /// </summary>
        public Window Owner { get; set; }
        /// <summary>
        /// Full paths of files that opened and returned a WKT value; these are the only files
        /// StartBtn_Click updates.
        /// </summary>
        private IList<string> solyList = new List<string>();
        private string ProjectPath = string.Empty;
        /// <summary>
        /// Keyed by the stored WKT text and holding bare file names, not paths, so two files with
        /// the same name in different folders share one display entry.
        /// </summary>
        private Dictionary<string, List<string>> solyWktDc = new Dictionary<string, List<string>>();
        private List<string> errorList = new List<string>();
        public SetProject(Function _functionModel)
        {
            this.functionModel = _functionModel;

            // The command is created before InitializeComponent, so it already exists when
            // SolyWktList later attaches it to each file-name hyperlink.
            SolyNameDeleteCmd = new DelegateCommand
            {
                ExecuteCommand = new System.Action<object>(SolyNameDelete)
            };

            InitializeComponent();

            this.selectSoly.Click += SelectSoly_Click;
            this.selectProject.Click += SelectProject_Click;
            this.startBtn.Click += StartBtn_Click;
            this.clearBtn.Click += ClearBtn_Click;
        }

        private void ClearBtn_Click(object sender, RoutedEventArgs e)
        {
            // The prompt appears only when there is a chosen .prj text or at least one loaded
            // file; otherwise the click does nothing.
            if (!string.IsNullOrEmpty(this.txtProjectNewValue.Text) || this.solyList.Count > 0)
            {
                if (ModernDialog.ShowMessage($"是否清空数据？", "消息              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
                {
                    // Fresh instances replace the collections, so the next selection starts with
                    // no duplicates, groups or errors carried over.
                    this.solyList = new List<string>();
                    this.ProjectPath = string.Empty;
                    this.solyWktDc = new Dictionary<string, List<string>>();
                    this.errorList = new List<string>();
                    this.txtProjectValue.Text = "";
                    this.txtProjectNewValue.Text = "";
                }
            }
        }

        /// <summary>
        /// 选择Soly
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectSoly_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Title = "请选择要设置坐标系的数据";
            fileDialog.Filter = "*.soly|*.soly";
            fileDialog.Multiselect = true;
            if (fileDialog.ShowDialog().Value)
            {
                try
                {
                    foreach (var file in fileDialog.FileNames)
                    {
                        string fileName = string.Empty;
                        string wkt = string.Empty;
                        fileName = System.IO.Path.GetFileName(file);
                        string pwd = functionModel.GetPassWords(file);
                        try
                        {
                            // A path that is already loaded is skipped before any read, so
                            // selecting it again adds nothing and leaves wkt empty, which keeps it
                            // out of the grouping below.
                            if (solyList.Contains(file))
                                continue;
                            using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data source = {0}", file)))
                            {
                                conn.SetPassword(pwd);
                                conn.Open();
                                using (SQLiteCommand selectComm = conn.CreateCommand())
                                {
                                    selectComm.CommandText = "SELECT value from metadata where name='wkt';";
                                    // If the metadata table has no 'wkt' row, ExecuteScalar
                                    // returns null and ToString throws, so that file goes to
                                    // errorList instead of solyList.
                                    wkt = selectComm.ExecuteScalar().ToString();
                                }
                                conn.Close();
                            }
                            // A file is added only after the read succeeds; a wrong password, a
                            // bad file or a missing row skips this line through the catch below.
                            solyList.Add(file);
                        }
                        catch (System.Exception)
                        {
                            if (!errorList.Contains(fileName))
                                errorList.Add(fileName);
                        }
                        // Only files whose read succeeded here reach the grouping, because wkt
                        // stays empty when the file was skipped or failed.
                        if (!string.IsNullOrEmpty(wkt))
                        {
                            if (!solyWktDc.ContainsKey(wkt))
                                solyWktDc.Add(wkt, new List<string>() { fileName });
                            else
                            if (!solyWktDc[wkt].Contains(fileName))
                                solyWktDc[wkt].Add(fileName);
                        }
                    }

                    // The display is rebuilt once, after every selected file has been processed.
                    SolyWktList();
                }
                catch (System.Exception ex)
                {
                    ModernDialog.ShowMessage(ex.Message, "异常消息              ", MessageBoxButton.OK, Owner);
                }
            }
        }

        private void SolyWktList()
        {
            // Setting Text to empty removes the Inlines added by the previous call before
            // everything is added again.
            txtProjectValue.Text = "";
            if (errorList.Count > 0)
            {
                txtProjectValue.Inlines.Add(new Run("读取失败文件列表：") { FontWeight = FontWeights.Bold });
                txtProjectValue.Inlines.Add(new LineBreak());
            }

            foreach (var error in errorList)
            {
                txtProjectValue.Inlines.Add(new Run(error) { FontWeight = FontWeights.Bold, Foreground = Brushes.Red });
                txtProjectValue.Inlines.Add(new LineBreak());
            }
            string lineStr = "-----------------------------------------------------------------------";
            if (errorList.Count > 0)
            {
                txtProjectValue.Inlines.Add(new Run(lineStr));
                txtProjectValue.Inlines.Add(new LineBreak());
            }

            foreach (var pair in solyWktDc)
            {
                foreach (var fileName in pair.Value)
                {
                    // Each file name becomes a hyperlink whose parameter is the bare name, so
                    // clicking it passes that name to SolyNameDelete.
                    txtProjectValue.Inlines.Add(new Hyperlink(new Run(fileName) { FontWeight = FontWeights.Bold })
                    {
                        Command = this.SolyNameDeleteCmd,
                        CommandParameter = fileName,
                        TextDecorations = null,
                        Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#42464B"))
                    });
                    txtProjectValue.Inlines.Add(new LineBreak());
                }

                // The shared WKT is shown once, below the names of all files that store it,
                // followed by a separator line.
                txtProjectValue.Inlines.Add(new Run(pair.Key));
                txtProjectValue.Inlines.Add(new LineBreak());
                txtProjectValue.Inlines.Add(new Run(lineStr));
                txtProjectValue.Inlines.Add(new LineBreak());
            }
        }

        private void SolyNameDelete(object obj)
        {
            string fileName = obj?.ToString();
            if (ModernDialog.ShowMessage($"是否删除：" + fileName, "消息              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
            {
                var emptiedWkts = new List<string>();
                foreach (var pair in solyWktDc)
                {
                    // The name is matched in every WKT group, not only one.
                    pair.Value.Remove(fileName);
                    // Empty keys are gathered first and removed after the loop, because removing
                    // entries from the dictionary while enumerating it would throw.
                    if (pair.Value.Count == 0)
                        emptiedWkts.Add(pair.Key);
                }
                // Every list emptied in this pass is removed with its WKT block.
                emptiedWkts.ForEach(wkt => solyWktDc.Remove(wkt));
                // Every stored path whose file name equals the clicked name is dropped, so the
                // deleted file is no longer written by StartBtn_Click; errorList is left as it
                // was.
                solyList = solyList.Where(solyPath => System.IO.Path.GetFileName(solyPath) != fileName).ToList();
                SolyWktList();
            }
        }

        /// <summary>
        /// 选择坐标系
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectProject_Click(object sender, RoutedEventArgs e)
        {
            var fileDialog = new OpenFileDialog();
            fileDialog.Title = "请选择空间参考";
            fileDialog.Filter = "*.prj|*.prj";
            if (fileDialog.ShowDialog().Value)
            {
                // ProjectPath is checked only for being non-empty before writing; the value
                // written comes from the text box instead.
                ProjectPath = fileDialog.FileName;
                var projectValue = System.IO.File.ReadAllText(fileDialog.FileName);
                // Rewrites every occurrence of "CGCS_2000_" in the .prj text as "CGCS2000_" before
                // it is shown.
                projectValue = projectValue.Replace("CGCS_2000_", "CGCS2000_");
                txtProjectNewValue.Text = projectValue;
            }
        }
        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            // Called before any other check, so it runs even when the click then stops because
            // nothing has been selected.
            LoginHelper.LoginValid(Owner);
            if (solyList.Count == 0)
            {
                FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请选择Soly数据！", "消息              ",
                    MessageBoxButton.OK, Owner);
                return;
            }
            if (string.IsNullOrEmpty(ProjectPath))
            {
                FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("请选择空间参考！", "消息              ",
                    MessageBoxButton.OK, Owner);
                return;
            }
            try
            {
                // Files are updated one at a time; if one throws, the loop stops there, files
                // earlier in solyList keep the new WKT and later ones are not touched.
                foreach (var solyPath in solyList)
                {
                    var pwd = functionModel.GetPassWords(solyPath);
                    using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data source = {0}", solyPath)))
                    {
                        conn.SetPassword(pwd);
                        conn.Open();
                        using (SQLiteCommand updateComm = conn.CreateCommand())
                        {
                            updateComm.CommandText = "UPDATE metadata SET value=@wkt where name='wkt';";
                            // The current text of txtProjectNewValue is sent as a parameter, so
                            // any edits made there since the .prj file was chosen are what gets
                            // stored.
                            updateComm.Parameters.AddWithValue("@wkt", txtProjectNewValue.Text);
                            updateComm.ExecuteNonQuery();
                        }
                        conn.Close();
                    }
                }
                // The success message is shown only after every file in solyList has been updated;
                // the on-screen WKT list is not refreshed.
                FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage("设置完成", "消息              ",
                    MessageBoxButton.OK, Owner);
            }
            catch (System.Exception ex)
            {
                FirstFloor.ModernUI.Windows.Controls.ModernDialog.ShowMessage(ex.Message, "异常消息              ",
                    MessageBoxButton.OK, Owner);
            }
        }
    }
}
