/*
 * Builds a full-text-index copy of one .soly package on a worker thread. Start checks both paths
 * and the login, shows an indeterminate bar and runs ToFTS through Task.Run. ToFTS creates the
 * output from the source with CopySoly, opens it with the password for the output path, and
 * prepares it. It then hands the connection, the source path and the source's type to
 * MergeSolyFTS. Any error from the worker comes back through the await into the message box.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;
using Lorvatra.Soly;
using ZalvaTia.Login;
using System;
using System.Data.SQLite;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaTia.MapSky.Controls.Views.Admin
{
    /// <summary>
    /// 全文索引：writes a full-text copy of a .soly package through Function.MergeSolyFTS.
    /// </summary>
    public partial class SolyToFTS : UserControl
    {
        private Function functionModel;
        /// <summary>
        /// 窗体
        /// </summary>
        public Window Owner { get; set; }

        public SolyToFTS(Function _functionModel)
        {
            this.functionModel = _functionModel;
            InitializeComponent();
            this.selectSoly.Click += SelectSoly_Click;
            this.selectOutBtn.Click += SelectOutBtn_Click;
            this.startBtn.Click += StartBtn_Click;
        }

        private void SelectSoly_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog { Title = "请选择要建立全文索引的数据", Filter = "*.soly|*.soly" };
            if (fileDialog.ShowDialog().Value)
            {
                txtSoly.Text = fileDialog.FileName;
            }
        }

        private void SelectOutBtn_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fileDialog = new SaveFileDialog { Title = "请选择全文索引数据", Filter = "*.soly|*.soly" };
            if (fileDialog.ShowDialog().Value)
            {
                txtOutPath.Text = fileDialog.FileName;
            }
        }

        private async void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            string solyPath = txtSoly.Text;
            string outPath = txtOutPath.Text;
            if (string.IsNullOrEmpty(solyPath) || string.IsNullOrEmpty(outPath))
            {
                ModernDialog.ShowMessage("请选择Soly数据和输出路径！", "消息              ", MessageBoxButton.OK, Owner);
                return;
            }
            startBtn.IsEnabled = false;
            // No step count is reported, so the bar only shows that work is going on.
            progressBar.IsIndeterminate = true;
            try
            {
                LoginHelper.LoginValid(Owner);
                await Task.Run(() => ToFTS(solyPath, outPath));
                ModernDialog.ShowMessage("全文索引完成", "消息              ", MessageBoxButton.OK, Owner);
            }
            catch (Exception ex)
            {
                ModernDialog.ShowMessage(ex.Message, "异常消息              ", MessageBoxButton.OK, Owner);
            }
            finally
            {
                // Reset in finally, so the bar stops and the button comes back after a failure
                // too.
                progressBar.IsIndeterminate = false;
                startBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// MergeSolyFTS needs a keyed target with every table but "attribute", and an empty
        /// metadata so that tiles, images and metadata are copied too. The target is therefore a
        /// re-keyed copy of the source with "attribute" dropped and the other tables emptied; the
        /// source's type is read from its metadata before that.
        /// </summary>
        private void ToFTS(string solyPath, string outPath)
        {
            functionModel.CopySoly(solyPath, outPath);
            using (SQLiteConnection conn = new SQLiteConnection(string.Format("Data source = {0}", outPath)))
            {
                // The password is asked for the output path, not the source, because the copy was
                // re-keyed to its own file name.
                conn.SetPassword(functionModel.GetPassWords(outPath));
                conn.Open();
                SolyType solyType;
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT value FROM metadata WHERE name='type';";
                    // ExecuteScalar gives null when the metadata has no type row, so ToString
                    // throws. Enum.Parse ignores case, so "point" and "Point" both parse, while a
                    // name outside SolyType throws ArgumentException. Either error ends in the
                    // message box, and the output file stays on disk.
                    solyType = (SolyType)Enum.Parse(typeof(SolyType), cmd.ExecuteScalar().ToString(), true);
                    // All seven statements run in one ExecuteNonQuery call. If one of them fails,
                    // for example because a table is missing, the statements before it stay
                    // applied and the exception stops ToFTS before MergeSolyFTS.
                    cmd.CommandText = "DROP TABLE attribute;DELETE FROM attributeplus;DELETE FROM card;DELETE FROM geometry;DELETE FROM images;DELETE FROM map;DELETE FROM metadata;";
                    cmd.ExecuteNonQuery();
                }
                functionModel.MergeSolyFTS(conn, solyPath, solyType);
            }
        }
    }
}
