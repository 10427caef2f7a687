/*
 * Runs a dongle update from an admin dialog by posting the user's account, MD5-hashed password and
 * phone to an update service together with data read from the dongle. The OK handler validates the
 * input, reads that data with Dog.GetInfo, builds a form body and hands it to DogHttpUpdate, then
 * closes the window. DogHttpUpdate parses the JSON reply, writes any returned client ID through
 * the dongle's file object, applies any returned update data with Dog.Update, and restarts the
 * application when the update succeeds. Outcomes are reported through ModernDialog messages owned
 * by this window's owner.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Lorvatra.Safety;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using SuperDog;
using System.Web;
using System.Net;
using ZalvaTia.Login;

namespace ZalvaTia.MapSky.Controls.Views.Admin
{
    /// <summary>
    /// DogUpdateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DogUpdateWindow : ModernWindow
    {
        private JavaScriptSerializer _javaScriptSerializer;

        public JavaScriptSerializer JavaScriptSerializer
        {
            get 
            {
                if (_javaScriptSerializer == null)
                {
                    // Created on first use, with MaxJsonLength raised to int.MaxValue so a long
                    // reply, including its update data, can still be deserialized.
                    _javaScriptSerializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                }
                return _javaScriptSerializer;
            }
        }

        public string DogId { get; set; }

        public Dog DogObj { get; set; }

        private string defaultScope = "<dogscope />";

        public DogUpdateWindow(Dog m_dog, string _dogId)
        {
            InitializeComponent();
            this.DogObj = m_dog;
            this.DogId = _dogId;
            this.Title = "ID：" + _dogId + "，加密狗升级";
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            string account = txtAccount.Text;
            string pwd = txtPassword.Password;
            string phone = txtPhone.Text;
            if (string.IsNullOrEmpty(account))
            {
                ModernDialog.ShowMessage("请输入账号", "消息              ", MessageBoxButton.OK, this.Owner);
                return;
            }
            if (string.IsNullOrEmpty(pwd))
            {
                ModernDialog.ShowMessage("请输入密码", "消息              ", MessageBoxButton.OK, this.Owner);
                return;
            }
            string c2s = string.Empty;
            // On success the ref parameter c2s receives the dongle data; a non-OK status or an
            // empty result stops here, before any network call.
            DogStatus dogStatus = Dog.GetInfo(defaultScope, Dog.UpdateInfo, SafeNetCode.Code, ref c2s);
            if (dogStatus != DogStatus.StatusOk || string.IsNullOrEmpty(c2s) )
            {
                ModernDialog.ShowMessage("加密狗c2v读取失败，无法升级！", "消息              ", MessageBoxButton.OK, this.Owner);
                return;
            }

            // Line breaks and tabs are stripped and the text is URL-encoded so it travels as a
            // single value in the form body.
            c2s = HttpUtility.UrlEncode(c2s.Replace("\r\n", "").Replace("\t", "").Trim());

            // Only the hex digest of the password goes into the request, not the typed text.
            pwd = Md5Hash(pwd);

            string postdata = "method=loginbyclient&clientname=" + account + "&pwd=" + pwd + "&dogid=" + DogId + "&phone=" + phone + "&c2v=" + c2s;
            // Messages returned by the service are shown because isShowError is true.
            DogHttpUpdate(DogObj, postdata, true);
            // The window closes after DogHttpUpdate returns, whatever its outcome.
            this.Close();
        }

        public void DogHttpUpdate(Dog pDog, string postData, bool isShowError)
        {
            // Stops with a message before any request is built when no connection is detected.
            if (!HttpHelper.IsConnectInternet())
            {
                ModernDialog.ShowMessage("没有网络连接，请连接网络后尝试升级加密狗。", "消息              ", MessageBoxButton.OK, this.Owner);
                return;
            }
            HttpItem item = new HttpItem();
            item.URL = "https://dogservice.example/oa/service/dog.ashx";
            item.Method = "POST";
            item.Postdata = postData;
            item.Encoding = Encoding.UTF8;
            item.PostEncoding = Encoding.UTF8;
            HttpResult result = HttpRequestHelper.GetHttpResult(item);
            // Any non-200 status or empty body falls through to the generic failure message; a 200
            // reply with a body is parsed as a JSON object.
            if (result.StatusCode== HttpStatusCode.OK
                &&!string.IsNullOrEmpty(result.Html))
            {
                Dictionary<string, object> responseDic = JavaScriptSerializer.Deserialize<Dictionary<string, object>>(result.Html);
                if (responseDic != null)
                {
                    // The client ID and update data are acted on only when "result" is the string
                    // "ok".
                    if (responseDic.ContainsKey("result")
                        && responseDic["result"] != null
                        && responseDic["result"].ToString() == "ok")
                    {
                        if (responseDic.ContainsKey("clientid"))
                        {
                            string clientID = responseDic["clientid"]?.ToString();
                            if (!string.IsNullOrEmpty(clientID))
                            {
                                pDog.GetFile().Write(clientID);
                            }
                        }

                        if (responseDic.ContainsKey("v2c"))
                        {
                            string v2c = responseDic["v2c"]?.ToString();
                            if (!string.IsNullOrEmpty(v2c))
                            {
                                ModernDialog.ShowMessage("监测到加密狗升级文件，即将进行加密狗升级。", "消息              ", MessageBoxButton.OK, this.Owner);

                                string hotfix = string.Empty;
                                // The update text arrives HTML-encoded and is decoded before it is
                                // applied.
                                v2c = HttpUtility.HtmlDecode(v2c);

                                // When Dog.Update reports StatusOk, a new instance is started and
                                // the current WPF application is shut down; otherwise a failure
                                // message is shown.
                                if (Dog.Update(v2c, ref hotfix) == DogStatus.StatusOk)                                
                                {
                                    // 加密狗升级成功
                                    System.Windows.Forms.Application.Restart();
                                    Application.Current.Shutdown();
                                }
                                else
                                {
                                    ModernDialog.ShowMessage("加密狗升级失败！", "消息              ", MessageBoxButton.OK, this.Owner);
                                }
                            }
                        }
                    }

                    // Any "message" from the service is shown whether or not the result was ok, as
                    // long as isShowError is set.
                    string message = responseDic["message"]?.ToString();
                    if (!string.IsNullOrEmpty(message) & isShowError)
                    {
                        ModernDialog.ShowMessage(message, "消息              ", MessageBoxButton.OK, this.Owner);
                    }
                }
            }
            else
            {
                ModernDialog.ShowMessage("加密狗升级服务请求失败！", "消息              ", MessageBoxButton.OK, this.Owner);
            }
        }

        /// <summary>
        /// The input is turned into bytes with Encoding.Default, so non-ASCII characters are
        /// encoded per the machine's default encoding before hashing.
        /// </summary>
        public string Md5Hash(string input)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes two lowercase hex digits per byte, so the 16-byte digest becomes a
                // 32-character string; for example, byte 10 becomes "0a".
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
