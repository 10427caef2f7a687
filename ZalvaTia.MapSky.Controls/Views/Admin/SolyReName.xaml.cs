/*
 * Renames a .soly package by copying it under a new name in the same folder and then deleting the
 * original. Picking a file fills the new-name box with the file's current name. Start trims the
 * name, checks it, refuses a name that is already taken and checks the login. It then calls
 * CopySoly and File.Delete in that order, so the original is removed only after the copy has
 * succeeded.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;
using ZalvaTia.Login;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ZalvaTia.MapSky.Controls.Views.Admin
{
    /// <summary>
    /// 数据重命名：a package's key follows its file name, so it is renamed by a re-keyed copy
    /// (Function.CopySoly) under the new name, and the old file is then deleted.
    /// </summary>
    public partial class SolyReName : UserControl
    {
        private Function functionModel;
        /// <summary>
        /// 窗体
        /// </summary>
        public Window Owner { get; set; }

        public SolyReName(Function _functionModel)
        {
            this.functionModel = _functionModel;
            InitializeComponent();
            this.selectSoly.Click += SelectSoly_Click;
            this.startBtn.Click += StartBtn_Click;
        }

        private void SelectSoly_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog { Title = "请选择要重命名的数据", Filter = "*.soly|*.soly" };
            if (fileDialog.ShowDialog().Value)
            {
                txtSoly.Text = fileDialog.FileName;
                // The box starts with the current name, so starting without changing it is refused
                // by the File.Exists check below, because the target is the file itself.
                txtNewName.Text = Path.GetFileNameWithoutExtension(fileDialog.FileName);
            }
        }

        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            string solyPath = txtSoly.Text;
            string newName = txtNewName.Text.Trim();
            if (string.IsNullOrEmpty(solyPath) || newName == string.Empty)
            {
                ModernDialog.ShowMessage("请选择Soly数据并输入新名称！", "消息              ", MessageBoxButton.OK, Owner);
                return;
            }
            try
            {
                // For example, D:\data\a.soly with the new name b gives D:\data\b.soly; the
                // extension is always .soly.
                string newPath = Path.Combine(Path.GetDirectoryName(solyPath), newName + ".soly");
                if (File.Exists(newPath))
                {
                    ModernDialog.ShowMessage(string.Format("已存在名称：{0}", newName), "消息              ", MessageBoxButton.OK, Owner);
                    return;
                }
                LoginHelper.LoginValid(Owner);
                functionModel.CopySoly(solyPath, newPath);
                File.Delete(solyPath);
                // The box now points at the new file, so a further rename starts from it.
                txtSoly.Text = newPath;
                ModernDialog.ShowMessage("重命名完成", "消息              ", MessageBoxButton.OK, Owner);
            }
            catch (Exception ex)
            {
                ModernDialog.ShowMessage(ex.Message, "异常消息              ", MessageBoxButton.OK, Owner);
            }
        }
    }
}
