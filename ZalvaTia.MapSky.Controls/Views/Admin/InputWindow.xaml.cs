/*
 * Single-line text prompt dialog: the caller sets the title and optional initial text, and after
 * ShowDialog reads the trimmed entry from _value. The Yes button and the Return key both accept
 * only non-blank input, which closes the dialog with a true result; Cancel closes it with false.
 */
using FirstFloor.ModernUI.Windows.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalvaTia.MapSky.Controls.Views.Admin
{
    /// <summary>
    /// InputWindow.xaml 的交互逻辑
    /// </summary>
    public partial class InputWindow:ModernWindow
    {
       public string _value;
        public InputWindow(string title,string value=null)
        {
            InitializeComponent();
            Title = title;
            yesBtn.Click += YesBtn_Click;
            cancelBtn.Click += CancelBtn_Click;

            if (value != null) 
            {
                textBox.Text = value;
            }

            // Focus goes to the text box so typing can start at once.
            textBox.Focus();
            textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 回车键事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (CheckInput())
                {
                    this.DialogResult = true;//保存信息
                    // Return is marked handled only when the input is accepted; blank input leaves
                    // the dialog open.
                    e.Handled = true;
                }
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;//取消
        }

        private bool CheckInput()
        {
            if (textBox.Text.Trim() != string.Empty)
            {
                // _value is written only here, so it keeps its previous value (null by default)
                // until valid input arrives; "  abc " is stored as "abc".
                _value = textBox.Text.Trim();
                return true;
            }
            else
            {
                return false;
            }
        }

        private void YesBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CheckInput())
            {
                this.DialogResult = true;//保存信息
            }
        }
    }
}
