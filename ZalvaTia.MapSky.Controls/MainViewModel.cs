using FirstFloor.ModernUI.Windows.Controls;
using Microsoft.Win32;
using QRCoder;
using Lorvatra;
using Lorvatra.Safety;
using Lorvatra.Soly;
using SuperDog;
using ZalvaTia.Login;
using ZalvaTia.MapSky.Controls.Views.Admin;
using ZalvaTia.MapSky.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;

namespace ZalvaTia.MapSky.Controls
{
    public class MainViewModel : BaseViewModel
    {
        private JavaScriptSerializer _javaScriptSerializer;

        /// <summary>
        /// One key handle for the feature, held in a static field, so every instance and every
        /// window that receives it (update, admin, Function) logs into the same object.
        /// </summary>
        public static SuperDog.Dog m_dog = new SuperDog.Dog(new SuperDog.DogFeature(SafeNetCode.FeatureID));
        public UserInfo CurrentUser => LoginHelper.CurrentUser;
        /// <summary>
        /// Created on first use. MaxJsonLength is raised to int.MaxValue so a long map list file
        /// never hits the serializer's default length limit when it is read or written.
        /// </summary>
        public JavaScriptSerializer JavaScriptSerializer
        {
            get
            {
                if (_javaScriptSerializer == null)
                {
                    _javaScriptSerializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                }
                return _javaScriptSerializer;
            }
        }
        /// <summary>
        /// This hides the base property; it does not override it. Only assignments made through a
        /// MainViewModel reference call OnOwnerChanged, so the Closed hook that stops the HTTP
        /// server is only wired when Owner is set through this type.
        /// </summary>
        public new Window Owner //替换BaseViewModel里的Owner
        {
            get => base.Owner;
            set
            {
                var oldVal = base.Owner;
                base.Owner = value;
                OnOwnerChanged(oldVal, value);
            }
        }
        #region doglog
        private string _downloadToolTip1;
        public string DownloadToolTip1
        {
            get
            {
                return _downloadToolTip1;
            }
            set
            {
                _downloadToolTip1 = value;
                OnPropertyChanged("DownloadToolTip1");
            }
        }

        private string _downloadToolTip2;
        public string DownloadToolTip2
        {
            get
            {
                return _downloadToolTip2;
            }
            set
            {
                _downloadToolTip2 = value;
                OnPropertyChanged("DownloadToolTip2");
            }
        }

        private Visibility _isDog;
        public Visibility IsDog
        {
            get
            {
                return _isDog;
            }
            set
            {
                _isDog = value;
                OnPropertyChanged("IsDog");
            }
        }
        private SuperDog.DogStatus _dogStatus;
        public SuperDog.DogStatus DogStatus
        {
            get
            {
                return _dogStatus;
            }
            set
            {
                _dogStatus = value;
                OnPropertyChanged("DogStatus");
            }
        }
        private string _dogExpireDate;
        public string DogExpireDate
        {
            get
            {
                return _dogExpireDate;
            }
            set
            {
                _dogExpireDate = value;
                OnPropertyChanged("DogExpireDate");
            }
        }
        private int _validDays;
        public int ValidDays
        {
            get
            {
                return _validDays;
            }
            set
            {
                _validDays = value;
                OnPropertyChanged("ValidDays");
            }
        }
        /// <summary>
        /// Scope passed to every Dog.GetInfo call in this class.
        /// </summary>
        private string defaultScope = "<dogscope />";
        /// <summary>
        /// Sets the startup mode and returns true only when use may continue with _isDog still
        /// Visible. It writes backing fields directly, so IsDog, IsLoginOut, DogStatus and
        /// DogExpireDateTip raise no change notice here. With no key it falls back to account
        /// login: a silent login first, then a modal LoginWindow. Declining the window shuts the
        /// app down, and so does having no network. With a key, the status picks the branch. Any
        /// exception, including one from GetPassWords or GetInfoDemo, leaves _isDog Hidden, and the
        /// constructor then runs AdminManager.
        /// </summary>
        public bool IsDogUse()
        {
            _isDog = Visibility.Visible;
            _isLoginOut = Visibility.Collapsed;
            try
            {
                string cmd;
                //获取加密狗的状态
                _dogStatus = m_dog.Login(SafeNetCode.Code);
                if (_dogStatus == DogStatus.NoDog)//未检测到加密狗信息
                {
                    //登录界面
                    if (IpHelper.IsConnectInternet())
                    {
                        // Account path. If the silent login fails, the login dialog must return
                        // true to continue. After a login, the method returns true without reading
                        // any key data.
                        if (!LoginHelper.LoginBySilent(Owner))
                        {
                            LoginWindow loginWindow = new LoginWindow();
                            bool? isLogin = loginWindow.ShowDialog();
                            if (isLogin.Value)
                            {
                                loginWindow.Close();
                            }
                            else
                            {
                                Application.Current.Shutdown();
                                return false;
                            }
                        }
                        _isLoginOut = Visibility.Visible;
                        UserInfo user = LoginHelper.CurrentUser;
                        // The interpolated phone and day count become part of the DateTime format
                        // string, so any format letters they contain would be read as date
                        // specifiers. For example, with days = 30 the shown date is 30 days from
                        // now.
                        _dogExpireDateTip = DateTime.Now.AddDays(user.days).ToString($"账号：{user.phone}\r\nyyyy-MM-dd 过期 (剩余 { user.days } 天) ");
                        return _isDog == Visibility.Visible;

                    }

                    ModernDialog.ShowMessage("未检测到加密狗信息，请插入后重试！", "消息              ", MessageBoxButton.OK, Owner);
                    Application.Current.Shutdown();
                    return false;

                }


                // GetInfoDemo is called up to ten times, stopping once it sets _dogID. If it never
                // does, DogID stays empty, and both the update window and the dogid value in cmd
                // get that empty ID.
                for (int i = 0; string.IsNullOrEmpty(_dogID) && i < 10; i++)
                {
                    GetInfoDemo();
                }

                DogUpdateWindow dogUpdateWindow = new DogUpdateWindow(m_dog, DogID)
                {
                    Owner = Owner
                };
                string c2v = string.Empty;
                // Gets the key's update info into c2v. Line breaks and tabs are removed and the
                // text is trimmed and URL-encoded, so it can be put into the query string of cmd
                // as one value.
                SuperDog.Dog.GetInfo(defaultScope, SuperDog.Dog.UpdateInfo, SafeNetCode.Code, ref c2v);
                c2v = System.Web.HttpUtility.UrlEncode(c2v.Replace("\r\n", "").Replace("\t", "").Trim());
                cmd = "method=loginbydog&dogid=" + DogID + "&c2v=" + c2v;
                //狗可以用且没过期
                if (_dogStatus == DogStatus.Ok || _dogStatus == DogStatus.WarnShowDelete)
                {
                    // Reads eight bytes from the key's data file 1338 and compares them, decoded
                    // with the system default encoding, against a fixed eight-character value. On
                    // a mismatch the user is offered an update, and the app shuts down either way.
                    var contentText = new byte[8];
                    m_dog.GetFile(1338).Read(contentText, 0, 8);
                    if (!Encoding.Default.GetString(contentText).Equals("20230509"))
                    {
                        _isDog = Visibility.Hidden; 
                        MessageBoxResult result1 = ModernDialog.ShowMessage("ID：" + _dogID + "\r\n加密狗已过期" +
                            "(剩余 " + _validDays + " 天），是否进行升级？"
                                                                     , "消息              ", MessageBoxButton.YesNo, Owner);
                        if (result1 == MessageBoxResult.Yes)
                        {

                            dogUpdateWindow.DogHttpUpdate(m_dog, cmd, true);
                        }

                        Application.Current.Shutdown();
                        return false;
                    }
                    else
                    {
                        // This call probes that a password can be derived. If it throws, the outer
                        // catch sets _isDog to Hidden, so the method returns false and the
                        // constructor opens AdminManager.
                        _function.GetPassWords("测试数据.soly");
                    }

                }
                else if (_dogStatus == DogStatus.NoProtectionFeat) //未检测到加密狗属性
                {
                    MessageBoxResult result = ModernDialog.ShowMessage("ID：" + _dogID + "\r\n未检测到加密狗属性，是否进行升级？"
                                                              , "消息              ", MessageBoxButton.YesNo, Owner);
                    if (result == MessageBoxResult.Yes)
                    {
                        dogUpdateWindow.DogHttpUpdate(m_dog, cmd, true);
                    }

                    Application.Current.Shutdown();
                    return false;
                }
                else if (_dogStatus == DogStatus.NoTimeLeft) //加密狗已过期
                {
                    MessageBoxResult result = ModernDialog.ShowMessage("ID：" + _dogID + "\r\n加密狗已过期(剩余 " + _validDays + " 天），是否进行升级？"
                                                             , "消息              ", MessageBoxButton.YesNo, Owner);
                    if (result == MessageBoxResult.Yes)
                    {
                        dogUpdateWindow.DogHttpUpdate(m_dog, cmd, true);
                    }

                    Application.Current.Shutdown();
                    return false;
                }
                else
                {
                    // Any other key status ends Hidden without a message. The constructor then
                    // sends it to AdminManager, which shows the status-specific prompts.
                    _isDog = Visibility.Hidden;
                }
            }
            catch (Exception)
            {
                _isDog = Visibility.Hidden;
            }

            return _isDog == Visibility.Visible;
        }

        //获取ID及相应的联网激活更新代码
        protected void GetInfoDemo()
        {
            string test = "<?xml version=\"1.0\" encoding=\"UTF-8\" ?><dogformat root=\"dog_info\"><dog><attribute name=\"id\" /></dog><feature><attribute name=\"id\" /><element name=\"license\" /></feature></dogformat>";
            string ret = null;
            SuperDog.Dog.GetInfo(defaultScope, test, SafeNetCode.Code, ref ret);
            if (!string.IsNullOrEmpty(ret))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ret);
                //dog_info/dog
                XmlNode dogNode = doc.SelectSingleNode("/dog_info/dog");
                if (dogNode != null)
                {
                    _dogID = dogNode.Attributes["id"].Value;
                }
                //根节点XmlNodeList
                XmlNodeList featureNodes = doc.SelectNodes("/dog_info/feature");
                foreach (XmlNode item in featureNodes) //给每个节点赋值
                {
                    // Only the feature whose id text equals the feature ID constant counts. The
                    // license data of other features in the reply is ignored.
                    if (item != null && !string.IsNullOrEmpty(item.Attributes["id"].Value) && item.Attributes["id"].Value.Equals(SafeNetCode.FeatureID.ToString()))
                    {
                        // Any exp_date element under license marks the feature as expired. In that
                        // case the time_start/total_time calculation is skipped and _validDays
                        // keeps its old value.
                        if (item.SelectNodes("license/exp_date").Count > 0) //已过期
                        {
                            _dogExpireDate = "已过期";
                            _dogExpireDateTip = $"ID：{_dogID}，已过期";
                        }
                        else
                        {
                            foreach (XmlNode node in item.SelectNodes("license/time_start")) //发布时间
                            {
                                if (!string.IsNullOrEmpty(node.InnerText))
                                {
                                    // time_start is read as seconds since the Unix epoch. If
                                    // parsing fails, t is 0 and the start becomes the epoch in
                                    // local time.
                                    long.TryParse(node.InnerText, out long t);
                                    DateTime Creation = GetTime(t, false);
                                    foreach (XmlNode node1 in item.SelectNodes("license/total_time"))
                                    {
                                        if (!string.IsNullOrEmpty(node1.InnerText))
                                        {
                                            long.TryParse(node1.InnerText, out t);
                                            // total_time is in seconds and is cut down to whole
                                            // days; e.g. 2,600,000 s gives 30 days, and the 8,000
                                            // s remainder is dropped. The expiry is start plus
                                            // those days. _validDays takes TimeSpan.Days, which
                                            // truncates toward zero, so 29.9 days left gives 29
                                            // and a past expiry gives zero or a negative number.
                                            int day = (int)(t / 86400);
                                            DateTime date = Creation.AddDays(day);//加密狗到期时间，发布时间加上提供的天数
                                            _validDays = (date - DateTime.Now).Days;
                                            _dogExpireDate = date.ToString($"ID：{_dogID}，yyyy -MM-dd HH:mm 过期");
                                            _dogExpireDateTip = date.ToString($"ID：{_dogID}\r\nyyyy-MM-dd HH:mm 过期 (剩余 {_validDays} 天) ");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads the file line by line as UTF-8 and appends Environment.NewLine after every line.
        /// Mixed line endings therefore come out uniform, and any non-empty result ends with a
        /// newline; e.g. "a\nb" becomes "a\r\nb\r\n". A missing file gives an empty string and no
        /// exception.
        /// </summary>
        public static string ReadTxtContent(string Path)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (File.Exists(Path))
            {
                using (StreamReader sr = new StreamReader(Path, Encoding.UTF8))
                {
                    while (!sr.EndOfStream)
                    {
                        stringBuilder.Append(sr.ReadLine());
                        stringBuilder.AppendLine();
                    }
                }
            }
            return stringBuilder.ToString();
        }
        //时间戳转换为日期
        public static DateTime GetTime(long TimeStamp, bool AccurateToMilliseconds = false)
        {
            DateTime startTime = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            if (AccurateToMilliseconds)
            {
                return startTime.AddTicks(TimeStamp * 10000);          //精确到毫秒（13位）
            }
            else
            {
                return startTime.AddTicks(TimeStamp * 10000000);       //精确到秒（10位）
            }
        }
        /// <summary>
        /// The order of steps matters. _function must exist before IsDogUse and AdminManager,
        /// because both call GetPassWords. The QR code is only built after the server has started,
        /// because it encodes the server's UriPrefix.
        /// </summary>
        public MainViewModel()
        {
            AddLayerCmd = new DelegateCommand() { ExecuteCommand = AddLayer };

            CreateLayerCmd = new DelegateCommand() { ExecuteCommand = CreateLayer };

            AdminManagerCmd = new DelegateCommand() { ExecuteCommand = AdminManager };

            SelectedAllLayersCmd = new DelegateCommand() { ExecuteCommand = SelectedAllLayers };

            DeleteSelectedLayersCmd = new DelegateCommand() { ExecuteCommand = DeleteSelectedLayers, CanExecuteCommand = SelectedLayerCommandCanExecute };

            DeleteSelectedProjectsCmd = new DelegateCommand() { ExecuteCommand = DeleteSelectedProjects };

            CreateSelectedProjectsCmd = new DelegateCommand() { ExecuteCommand = CreateSelectedProjects };

            ExportSelectedLayersCmd = new DelegateCommand() { ExecuteCommand = ExportSelectedLayers, CanExecuteCommand = SelectedLayerCommandCanExecute };

            OpenSelectedLayerDirectoryCmd = new DelegateCommand() { ExecuteCommand = OpenSelectedLayerDirectory, CanExecuteCommand = SelectedLayerCommandCanExecute };

            ExportToShpCmd = new DelegateCommand() { ExecuteCommand = ExportToShp, CanExecuteCommand = ExportToShpCmdCanExecute };

            LogoutCmd = new DelegateCommand() { ExecuteCommand = Logout };

            GetCurrentVersionCmd = new DelegateCommand() { ExecuteCommand = GetCurrentVersion };

            GetUpdateCmd = new DelegateCommand() { ExecuteCommand = GetUpdate };

            // The path is built by string interpolation, not Path.Combine, so it relies on
            // BaseDirectory ending with a separator.
            string workPath = $@"{AppDomain.CurrentDomain.BaseDirectory}Datas";

            if (!Directory.Exists(workPath))
            {
                Directory.CreateDirectory(workPath);
            }

            _fileManagement = new FileManagement(workPath);

            // Only .soly files are watched, so rewriting the .solm map list does not raise events
            // here. Only Created, Deleted and Renamed are handled, even though the filter also
            // lists LastWrite and LastAccess.
            var watcher = new FileSystemWatcher(workPath)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
                Filter = "*.soly"
            };

            watcher.Deleted += Watcher_FileChanged;
            watcher.Created += Watcher_FileChanged;
            watcher.Renamed += Watcher_FileChanged;
            watcher.EnableRaisingEvents = true;

            _notWatchFileNames = new List<string>();

            _projectItems = new ObservableCollection<ProjectItem>();

            _workTasks = new ObservableCollection<WorkTask>();
            WorkTasks.CollectionChanged += WorkTasks_CollectionChanged;
            // Grouping the default view by State lets the progress list show tasks under their
            // state labels, such as downloading, exporting or importing.
            CollectionViewSource.GetDefaultView(_workTasks).GroupDescriptions.Add(new PropertyGroupDescription("State"));

            _httpServer = new HttpServer(workPath);
            // The server calls BeforeDownloadData to get a progress handler for a file, and then
            // calls AfterDownloadData with that same handler to close the task.
            _httpServer.BeforeDownloadData = BeforeDownloadData;
            _httpServer.AfterDownloadData = AfterDownloadData;

            bool isStartedServer = false;
            if (HttpHelper.IsConnectInternet())
            {
                try
                {
                    _httpServer.Start();
                    isStartedServer = true;
                }
                catch (Exception ex)
                {
                    ModernDialog.ShowMessage($"无法启动二维码下载服务，{ex.Message}", "系统异常", MessageBoxButton.OK, Owner);
                }
            }
            else
            {
                ModernDialog.ShowMessage($"未连接到网络，无法启动二维码下载服务。", "系统异常", MessageBoxButton.OK, Owner);
            }

            if (isStartedServer)
                RefreshQrCode();

            _function = new Function(m_dog);
            // The tree is loaded only when the key or account check passes. A Hidden result sends
            // startup into AdminManager, which either opens the admin window or shuts down.
            if (IsDogUse())
            {
                RefreshProjectItems();
            }
            if (_isDog == Visibility.Hidden)
            {
                AdminManager(null);
            }

        }

        /// <summary>
        /// The flag is compared before it is set, so notifications fire only when the task count
        /// moves between zero and non-zero. The progress popup therefore opens on the first task
        /// and closes after the last one is removed.
        /// </summary>
        private void WorkTasks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //仅在第一个item加入或最后一个item移除时发生变化
            var transfering = WorkTasks.Count > 0;
            if (IsTransfering != transfering)
            {
                IsTransfering = transfering;
                IsProgressOpened = IsTransfering; //弹出进度窗口
            }
        }

        /// <summary>
        /// The update tool is started with this executable's path, quoted, and "False".
        /// </summary>
        private void GetUpdate(object obj)
        {
            string softwarePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);
            string updateTool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.exe");
            bool showMessage = false;
            Process.Start(updateTool, $"\"{softwarePath}\" {showMessage}");
        }

        /// <summary>
        /// Reads ProductVersion from the file of the running executable, found as the base
        /// directory plus the domain's friendly name.
        /// </summary>
        private void GetCurrentVersion(object obj)
        {
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName));
            ModernDialog.ShowMessage($"当前版本号：{version.ProductVersion.ToString()}", "消息              ", MessageBoxButton.OK, Owner);
        }
        /// <summary>
        /// Enabled only when the selected map has at least one child whose Editable is true.
        /// Children with Editable null or false do not count. ExportToShp applies the same filter.
        /// </summary>
        private bool ExportToShpCmdCanExecute(object arg)
        {
            bool enable = false;
            if (SelectedProjectItem != null)
            {
                var layerItems = new List<LayerItem>();
                foreach (var item in SelectedProjectItem.Children)
                {
                    if (item.Editable.HasValue)
                    {
                        if (item.Editable.Value)
                        {
                            layerItems.Add(item);
                        }
                    }
                }
                enable = layerItems.Count > 0;
            }
            return enable;
        }
        /// <summary>
        /// After logging out, the owner window is closed. That fires Owner_Closed, which stops the
        /// HTTP server when Owner was set through this class.
        /// </summary>
        private void Logout(object obj) //用户注销
        {
            if (ModernDialog.ShowMessage("将要注销登录并退出程序，是否继续？", "注销登录", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
            {
                LoginHelper.Logout();
                this.Owner?.Close();
            }
        }
        private bool SelectedProjectCommandCanExecute(object arg)
        {
            return SelectedProjectItem != null;
        }
        /// <summary>
        /// The task is found by delegate equality. A new ReportProgressHandler over
        /// x.ReportProgress equals the one made in BeforeDownloadData because both have the same
        /// target and method. If the file belongs to the selected map, e.g. Name "roads@city" while
        /// "city" is selected, the "roads" layer re-raises its Size, CreateTime and LastWriteTime
        /// so its file details update in the view.
        /// </summary>
        private void AfterDownloadData(ReportProgressHandler reportProgressHandler)
        {
            var task = WorkTasks.FirstOrDefault(x => new ReportProgressHandler(x.ReportProgress) == reportProgressHandler);
            if (task != null)
            {
                if (SelectedProjectItem != null && task.Name.Contains('@'))
                {
                    var projectName = task.Name.Split('@')[1];
                    var layerName = task.Name.Split('@')[0];
                    if (SelectedProjectItem.Name == projectName)
                    {
                        var layerItem = SelectedProjectItem.Children.FirstOrDefault(x => x.Text == layerName);
                        if (layerItem != null)
                        {
                            layerItem.OnPropertyChanged("Size");
                            layerItem.OnPropertyChanged("CreateTime");
                            layerItem.OnPropertyChanged("LastWriteTime");
                        }
                    }
                }
                // The task is removed through the dispatcher because WorkTasks is bound to the UI.
                // Removing it may fire WorkTasks_CollectionChanged and close the progress popup.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                                                                   new Action(delegate
                                                                   {
                                                                       WorkTasks.Remove(task);
                                                                   }));
            }
        }
        private Lorvatra.ReportProgressHandler BeforeDownloadData(string fileName)
        {
            ReportProgressHandler reportProgressHandler = null;
            string name = Path.GetFileNameWithoutExtension(fileName);
            string text = name;
            if (text.Contains('@'))
            {
                text = text.Split('@')[0];
            }
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                                              new Action(delegate
                                              {
                                                  var workTask = new WorkTask()
                                                  {
                                                      State = "下载中：",
                                                      Name = name,
                                                      StateIco = new BitmapImage(new Uri("/ZalvaTia.Resources;Component/Images/transport_download_lower.png", UriKind.RelativeOrAbsolute)),
                                                      Text = text
                                                  };
                                                  reportProgressHandler = new ReportProgressHandler(workTask.ReportProgress);
                                                  WorkTasks.Add(workTask);
                                              })
                                              );
            return reportProgressHandler;
        }

        /// <summary>
        /// LayerItem.Name holds the layer's full file path, the same value that the delete and
        /// export code uses. Explorer opens with that file selected.
        /// </summary>
        private void OpenSelectedLayerDirectory(object obj)
        {
            if (SelectedProjectItem != null)
            {
                if (SelectedLayerItem != null)
                {
                    ExplorerHelper.OpenFolderAndSelectFile(SelectedLayerItem.Name);
                }
            }
        }

        private bool SelectedLayerCommandCanExecute(object obj)
        {
            return SelectedLayerItem != null;
        }

        /// <summary>
        /// The command parameter must be a boxed bool; null or any other type throws when it is
        /// cast. Only items whose state differs are changed. Each change to true goes through
        /// LayerItem_PropertyChanged, so SelectedLayerItem ends on the last child selected.
        /// </summary>
        private void SelectedAllLayers(object obj)
        {
            if (SelectedProjectItem != null)
            {
                bool selected = (bool)obj;
                foreach (var item in SelectedProjectItem.Children)
                {
                    if (item.IsSelected != selected)
                    {
                        item.IsSelected = selected;
                    }
                }
            }
        }

        /// <summary>
        /// Subscribed only at the end of RefreshProjectItems. On Remove, the selection is cleared
        /// if the selected map left the list, and the break only ends the foreach. A Reset, for
        /// example from Clear, falls to default and leaves SelectedProjectItem as it was.
        /// </summary>
        private void ProjectItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems)
                    {
                        var projectItem = item as ProjectItem;
                        if (projectItem != null)
                        {
                            if (projectItem == SelectedProjectItem)
                            {
                                SelectedProjectItem = null;
                                ExportToShpCmd.RaiseCanExecuteChanged();
                                break;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }

            OnPropertyChanged("ProjectItems");
        }
        /// <summary>
        /// Turns selection changes into CanExecute refreshes for the commands whose enablement
        /// depends on them. It is subscribed in RefreshProjectItems, so selection changes before
        /// the first load do not refresh these commands.
        /// </summary>
        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SelectedProjectItem":
                    ExportToShpCmd.RaiseCanExecuteChanged();
                    break;
                case "SelectedLayerItem":
                    ExportSelectedLayersCmd.RaiseCanExecuteChanged();
                    DeleteSelectedLayersCmd.RaiseCanExecuteChanged();
                    OpenSelectedLayerDirectoryCmd.RaiseCanExecuteChanged();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The Closed hook moves from the old window to the new one. Assigning the same window
        /// again adds one handler and then removes one, so exactly one remains.
        /// </summary>
        private void OnOwnerChanged(Window oldOwner, Window newOwner)
        {
            if (newOwner != null)
            {
                newOwner.Closed += Owner_Closed;
            }
            if (oldOwner != null)
            {
                oldOwner.Closed -= Owner_Closed;
            }
        }

        private void Owner_Closed(object sender, EventArgs e)
        {
            HttpServer.Stop();
        }
        /// <summary>
        /// Encodes the server's UriPrefix with the lowest error-correction level, at 5 pixels per
        /// module, black on white, with no quiet zone. The bitmap is converted before the using
        /// block disposes it. Any failure is swallowed, so QrCode keeps its previous value, which
        /// is null at startup.
        /// </summary>
        private void RefreshQrCode()
        {
            try
            {
                var eccLevel = QRCodeGenerator.ECCLevel.L;
                using (QRCodeGenerator qRCodeGenerator = new QRCodeGenerator())
                {
                    using (QRCodeData qRCodeData = qRCodeGenerator.CreateQrCode(_httpServer.UriPrefix, eccLevel, false, false))
                    {
                        using (QRCode qRCode = new QRCode(qRCodeData))
                        {
                            using (Bitmap bitMap = qRCode.GetGraphic(5, System.Drawing.Color.Black, System.Drawing.Color.White, false))
                            {
                                QrCode = BitmapHelper.BitmapToBitmapImage(bitMap, null);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// FileSystemWatcher raises this on a pool thread. Collection edits and lookups in the tree
        /// are marshalled to the dispatcher.
        /// </summary>
        private void Watcher_FileChanged(object sender, FileSystemEventArgs e)
        {
            //文件在更新后操作窗口的生成过程中不进行刷新
            lock (_notWatchFileNames)
            {
                // Paths that AddLayer is writing into the folder are skipped, so the import alone
                // adds or replaces the layer items for those files.
                if (_notWatchFileNames.Contains(e.FullPath))
                {
                    return;
                }
            }

            //每一个地图对应的soly文件
            if (Path.GetExtension(e.FullPath).ToLower() == ".soly")
            {
                // The name is split on '@'. For "a@b@c" the map is "b" and the layer is "a", and
                // the rest is ignored. Names without '@' change no tree items, but they still
                // reach the map-list rewrite at the end unless the event is a delete.
                var fileName = Path.GetFileNameWithoutExtension(e.Name);
                if (fileName.Contains('@'))
                {
                    var newProjectName = fileName.Split('@')[1];
                    var newLayerName = fileName.Split('@')[0];

                    var newProjectItem = Application.Current.Dispatcher.Invoke(() => ProjectItems.FirstOrDefault(x => x.Text == newProjectName), DispatcherPriority.Background);

                    // Shared by Created and Renamed. A layer not yet in the tree is first checked
                    // with CheckSoly on this pool thread; the map is created if needed and
                    // subscribed like the loaded maps, and the layer is then added through the
                    // dispatcher. An existing layer only re-raises CreateTime.
                    Action newLayerInvoke = () =>
                    {
                        var newLayerItem = Application.Current.Dispatcher.Invoke(() => newProjectItem?.Children.FirstOrDefault(x => x.Text == newLayerName), DispatcherPriority.Background);
                        if (newLayerItem == null)
                        {
                            if (CheckSoly(e.FullPath))
                            {
                                if (newProjectItem == null)//地图不存在
                                {
                                    newProjectItem = new ProjectItem(newProjectName);
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                                    {
                                        ProjectItems.Add(newProjectItem);
                                    }));
                                    newProjectItem.PropertyChanged += ProjectItem_PropertyChanged;
                                    newProjectItem.Children.CollectionChanged += ProjectItemChildren_CollectionChanged;
                                }
                                //地图已存在
                                var layerItem = new LayerItem(e.FullPath, true);
                                layerItem.PropertyChanged += LayerItem_PropertyChanged;
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                                {
                                    newProjectItem.Children.Add(layerItem);
                                }));
                            }
                        }
                        else
                        {
                            //触发PropertyChanged
                            var createTime = newLayerItem.CreateTime;
                            newLayerItem.OnPropertyChanged("CreateTime");
                        }
                    };

                    if (!string.IsNullOrEmpty(newProjectName) && !string.IsNullOrEmpty(newLayerName))
                    {
                        switch (e.ChangeType)
                        {
                            case WatcherChangeTypes.Created:
                                newLayerInvoke();
                                break;
                            // Only the layer item is removed. An empty map stays in the tree and
                            // in the map list. If no layer matches, Remove gets null and removes
                            // nothing.
                            case WatcherChangeTypes.Deleted:
                                if (newProjectItem != null)
                                {
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                                    {
                                        newProjectItem.Children.Remove(newProjectItem.Children.FirstOrDefault(x => x.Text == newLayerName));
                                    }));
                                }
                                break;
                            // The rename is handled as removing the old layer from its old map and
                            // then adding the new one. The old map stays even if it is left empty.
                            case WatcherChangeTypes.Renamed:
                                var oldFileName = Path.GetFileNameWithoutExtension((e as RenamedEventArgs).OldName);
                                if (oldFileName.Contains('@'))
                                {
                                    var oldProjectName = oldFileName.Split('@')[1];
                                    var oldLayerName = oldFileName.Split('@')[0];

                                    var oldProjectItem = Application.Current.Dispatcher.Invoke(() => ProjectItems.FirstOrDefault(x => x.Text == oldProjectName), DispatcherPriority.Background);
                                    if (oldProjectItem != null)
                                    {
                                        var oldLayerItem = Application.Current.Dispatcher.Invoke(() => oldProjectItem.Children.FirstOrDefault(x => x.Text == oldLayerName), DispatcherPriority.Background);
                                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                                        {
                                            oldProjectItem.Children.Remove(oldLayerItem);
                                        }));
                                    }
                                }
                                newLayerInvoke();
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            // The map list is rewritten on the dispatcher on every event except delete.
            if (e.ChangeType != WatcherChangeTypes.Deleted)
                Application.Current.Dispatcher.Invoke(new Action(UpdateSolmFile));
        }

        /// <summary>
        /// Uses the same Editable filter as ExportToShpCmdCanExecute and opens the export window
        /// modally with the map's Name and the chosen layers. Errors from creating or showing the
        /// window are shown as a message, not thrown.
        /// </summary>
        private void ExportToShp(object obj)
        {
            if (SelectedProjectItem != null)
            {
                var layerItems = new List<LayerItem>();
                foreach (var item in SelectedProjectItem.Children)
                {
                    if (item.Editable.HasValue)
                    {
                        if (item.Editable.Value)
                        {
                            layerItems.Add(item);
                        }
                    }
                }
                if (layerItems.Count > 0)
                {
                    try
                    {
                        Window window = new ExportToShpWindow(SelectedProjectItem.Name, layerItems)
                        {
                            Owner = Owner
                        };
                        window.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        ModernDialog.ShowMessage($"导出异常：{ex.Message}", "系统异常              ", MessageBoxButton.OK, Owner);
                    }
                }
                else
                {
                    ModernDialog.ShowMessage("当前地图无可导出的数据！", "提示", MessageBoxButton.OK, Owner);
                }
            }
            else
            {
                ModernDialog.ShowMessage("请选择一个地图！", "提示              ", MessageBoxButton.OK, Owner);
            }
        }

        /// <summary>
        /// Every layer with IsSelected is exported, even though only SelectedLayerItem enables the
        /// command. The copies run in order on one pool thread. A failed copy is reported, and each
        /// task is marked done and removed whatever the outcome.
        /// </summary>
        private void ExportSelectedLayers(object obj)
        {
            if (SelectedProjectItem != null)
            {
                if (SelectedLayerItem != null)
                {
                    System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog()
                    {
                        Description = "请选择保存路径",
                        ShowNewFolderButton = true
                    };
                    if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Dictionary<string, WorkTask> taskDic = new Dictionary<string, WorkTask>();
                        var directory = folderBrowser.SelectedPath;
                        foreach (var layerItem in SelectedProjectItem.Children.Where(x => x.IsSelected).ToList())
                        {
                            var layerPath = layerItem.Name;
                            var fileName = Path.GetFileName(layerPath);
                            var text = Path.GetFileNameWithoutExtension(layerPath);
                            if (text.Contains('@'))
                            {
                                text = text.Split('@')[0];
                            }
                            var workTask = new WorkTask()
                            {
                                State = "导出中：",
                                Name = fileName,
                                Text = text,
                                StateIco = new BitmapImage(new Uri("/ZalvaTia.Resources;Component/Images/transport_download_lower.png", UriKind.RelativeOrAbsolute)),
                                CancellationTokenSource = new CancellationTokenSource()
                            };
                            WorkTasks.Add(workTask);
                            taskDic.Add(layerItem.Name, workTask);
                        }
                        Task.Factory.StartNew(() =>
                        {
                            foreach (var item in taskDic)
                            {
                                try
                                {
                                    var sourceFileName = item.Key;
                                    var fileName = Path.GetFileName(sourceFileName);
                                    var destFileName = Path.Combine(directory, fileName);
                                    //复制文件
                                    FileManagement.CopyFile(sourceFileName, destFileName, new ReportProgressHandler(item.Value.ReportProgress), null);
                                }
                                catch (Exception ex)
                                {
                                    Application.Current.Dispatcher.Invoke(() => ModernDialog.ShowMessage("导出数据失败！" + ex.Message, "系统异常", MessageBoxButton.OK, Owner));
                                }
                                finally
                                {
                                    item.Value.State = "完成";
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                                                                       new Action(delegate
                                                                       {
                                                                           WorkTasks.Remove(item.Value);
                                                                       }));
                                }
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Acts on every map with IsSelected set, not just SelectedProjectItem. Each map's layer
        /// files are deleted from last to first, and then the map is removed from ProjectItems. The
        /// file deletions also raise watcher Deleted events. One failure stops the whole loop and
        /// skips the map-list rewrite, while maps handled before it stay removed.
        /// </summary>
        private void DeleteSelectedProjects(object obj)
        {
            if (SelectedProjectItem != null)
            {
                if (ModernDialog.ShowMessage("是否删除选中的地图？", "确认删除              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
                {
                    try
                    {
                        var selectedProjects = ProjectItems.Where(x => x.IsSelected).ToList();
                        for (int i = selectedProjects.Count - 1; i >= 0; i--)
                        {
                            var item = selectedProjects[i];
                            for (int j = item.Children.Count - 1; j >= 0; j--)
                            {
                                File.Delete(item.Children[j].Name);
                            }
                            ProjectItems.Remove(item);
                        }

                        UpdateSolmFile();
                    }
                    catch (Exception)
                    {
                        ModernDialog.ShowMessage("删除失败", "系统异常              ", MessageBoxButton.OK, Owner);
                    }
                }
            }
        }

        /// <summary>
        /// Only one conversion window is allowed at a time. The password probe runs first, so a
        /// missing key or license shows its error instead of opening the window. The window gets
        /// all map names, the selected map's Name and the command parameter, and opens without
        /// blocking.
        /// </summary>
        private void CreateSelectedProjects(object obj)
        {
            if (!ConversionWindowExisted())
            {
                try
                {
                    _function.GetPassWords("测试数据.soly");
                    if (SelectedProjectItem != null)
                    {
                        Window window = new ConversionWindow(ProjectItems.Select(x => x.Text), SelectedProjectItem.Name, obj)
                        {
                            Owner = Owner
                        };
                        window.Show();
                    }
                }
                catch (Exception ex)
                {
                    ModernDialog.ShowMessage(ex.Message, "系统异常              ", MessageBoxButton.OK, Owner);
                }
            }
        }

        private bool ConversionWindowExisted()
        {
            bool result = false;
            foreach (var item in Application.Current.Windows)
            {
                if (item as ConversionWindow != null)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Only the files are deleted. The layer items leave the tree when the watcher's Deleted
        /// events arrive. Each failed delete is reported on its own and the loop goes on.
        /// SelectedLayerItem must be set, but every IsSelected layer of the map is deleted.
        /// </summary>
        private void DeleteSelectedLayers(object obj)
        {
            if (SelectedProjectItem != null && SelectedLayerItem != null)
            {
                if (ModernDialog.ShowMessage("是否删除选中的数据？", "确认删除              ", MessageBoxButton.YesNo, Owner) == MessageBoxResult.Yes)
                {
                    var selectedLayers = SelectedProjectItem.Children.Where(x => x.IsSelected).ToList();
                    for (int i = selectedLayers.Count - 1; i >= 0; i--)
                    {
                        try
                        {
                            File.Delete(selectedLayers[i].Name);
                        }
                        catch (Exception ex)
                        {
                            ModernDialog.ShowMessage("删除数据失败！" + ex.Message, "系统异常", MessageBoxButton.OK, Owner);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as CreateSelectedProjects, but no map is preset and no command parameter is passed
        /// on.
        /// </summary>
        private void CreateLayer(object obj)
        {
            if (!ConversionWindowExisted())
            {
                try
                {
                    _function.GetPassWords("测试数据.soly");
                    Window window = new ConversionWindow(ProjectItems.Select(x => x.Text), null, null)
                    {
                        Owner = Owner
                    };
                    window.Show();
                }
                catch (Exception ex)
                {
                    ModernDialog.ShowMessage(ex.Message, "系统异常              ", MessageBoxButton.OK, Owner);
                }
            }
        }

        /// <summary>
        /// Runs from the admin command and at startup when IsDogUse ended Hidden. A failed password
        /// probe shuts the app down. The key is logged into again and DogStatus is set through the
        /// property, so bindings update. That status then picks one of three outcomes: the admin
        /// window, an update offer followed by shutdown, or the account-based admin window.
        /// </summary>
        private void AdminManager(object obj)
        {
            try
            {
                _function.GetPassWords("测试数据.soly");
            }
            catch (Exception ex)
            {
                ModernDialog.ShowMessage(ex.Message, "系统异常              ", MessageBoxButton.OK, Owner);
                Application.Current.Shutdown();
                return;
            }
            DogUpdateWindow dogUpdateWindow = new DogUpdateWindow(m_dog, DogID)//加密狗(用于升级)
            {
                Owner = Owner
            };
            string c2v = string.Empty;
            SuperDog.Dog.GetInfo(defaultScope, SuperDog.Dog.UpdateInfo, SafeNetCode.Code, ref c2v);//官方标准更新步骤,返回C2V升级文件
            c2v = System.Web.HttpUtility.UrlEncode(c2v.Replace("\r\n", "").Replace("\t", "").Trim());//删除\r，\t字符
            string cmd = "method=loginbydog&dogid=" + DogID + "&c2v=" + c2v;//联网更新参数（通过发送h2r）
            DogStatus = m_dog.Login(SafeNetCode.Code);//获取当前加密狗状态
            if (DogStatus == DogStatus.Ok || DogStatus == DogStatus.WarnShowDelete)//加密狗能正常使用（不考虑过期）
            {
                // This check comes before the Hidden check. So a key with 29 or fewer days left,
                // which includes 0 when GetInfoDemo never set the value, gets an update offer and
                // still opens the admin window; with 30 days, neither prompt appears. The Hidden
                // check only runs when more than 29 days remain, and it offers an update and then
                // shuts down.
                if (_validDays <= 29)
                {
                    MessageBoxResult mbr = ModernDialog.ShowMessage($"ID：{_dogID}\r\n加密狗即将过期 (剩余 { _validDays } 天），是否进行升级？", "消息              ",
                                                                      MessageBoxButton.YesNo, Owner);
                    if (mbr == MessageBoxResult.Yes)
                    {
                        dogUpdateWindow.DogHttpUpdate(m_dog, cmd, true);//弹窗提示升级
                    }
                }
                else if (_isDog == Visibility.Hidden)
                {
                    MessageBoxResult mbr = ModernDialog.ShowMessage("ID：" + _dogID + "\r\n加密狗已过期，是否进行升级？", "消息              ",
                                                      MessageBoxButton.YesNo, Owner);
                    if (mbr == MessageBoxResult.Yes)
                    {
                        dogUpdateWindow.DogHttpUpdate(m_dog, cmd, true);//弹窗提示升级
                    }
                    Application.Current.Shutdown();
                    return;
                }
                Window window = new AdminWindow(m_dog, _dogExpireDate, _validDays, _dogID)
                {
                    Owner = Owner
                };
                window.Show();
            }
            else if (DogStatus == DogStatus.NoDog)//未识别到加密狗
            {
                // No key but online: the admin window is fed account data. The expiry text is
                // built from CurrentUser.days, which also replaces _validDays; e.g. days = 10
                // gives a date ten days from today.
                if (IpHelper.IsConnectInternet())
                {
                    UserInfo user = LoginHelper.CurrentUser;
                    _dogExpireDate = "账号：" + user.phone + "，" + DateTime.Now.AddDays(user.days).ToString("yyyy-MM-dd") + " 过期";
                    _validDays = user.days;
                    Window window = new AdminWindow(m_dog, _dogExpireDate, _validDays, _dogID)
                    {
                        Owner = Owner
                    };
                    window.Show();

                }
                else
                {
                    ModernDialog.ShowMessage("未检测到加密狗信息，请插入后重试！", "消息              ", MessageBoxButton.OK, Owner);
                    Application.Current.Shutdown();
                }
            }
            else //加密狗过期
            {
                MessageBoxResult mbr = ModernDialog.ShowMessage("ID：" + _dogID + "\r\n加密狗已过期，是否进行远程升级。", "消息              ",
                                                                         MessageBoxButton.YesNo, Owner);
                if (mbr == MessageBoxResult.Yes)
                {
                    dogUpdateWindow.DogHttpUpdate(m_dog, cmd, true);//弹窗提示升级
                }
                Application.Current.Shutdown();
            }
        }


        /// <summary>
        /// A file is accepted only if it opens with the password from _function and contains all
        /// seven named tables. Extra tables are allowed. Any other extension, or any SQLite error,
        /// yields false. A failure to get the password shows a message box on the dispatcher, so
        /// this may run on any thread.
        /// </summary>
        private bool CheckSoly(string fileName)
        {
            bool result = false;
            var extension = Path.GetExtension(fileName);

            string password = string.Empty;
            try
            {
                // The password is fetched before the extension is checked, so a file with any
                // other extension still triggers the GetPassWords call and any error message.
                password = _function.GetPassWords(fileName);
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() => ModernDialog.ShowMessage("soly数据异常：" + ex.Message, "系统异常", MessageBoxButton.OK, Owner));
                return false;
            }

            switch (extension.ToLower())
            {
                case ".soly":
                    try
                    {
                        var tableNames = new string[] { "attribute", "attributeplus", "card", "geometry", "images", "map", "metadata" };
                        var connectionTableNames = new List<string>();

                        using (SQLiteConnection parentConnection = new SQLiteConnection(string.Format("Data Source = {0}", fileName)))
                        {
                            //数据库加密
                            parentConnection.SetPassword(password);

                            parentConnection.Open();
                            using (var command = parentConnection.CreateCommand())
                            {
                                command.CommandText = "PRAGMA cache_size =8000;PRAGMA journal_mode =OFF;PRAGMA synchronous = OFF";
                                command.ExecuteNonQuery();

                                command.CommandText = "select name from sqlite_master where type='table' order by name;";
                                using (var reader = command.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        var name = reader["name"].ToString();
                                        if (!connectionTableNames.Contains(name))
                                        {
                                            connectionTableNames.Add(name);
                                        }
                                    }
                                    reader.Close();
                                }
                            }
                            parentConnection.Close();
                        }

                        // All seven required names must appear. For example, a file with
                        // everything except "images" is rejected even if it has extra tables.
                        bool messageBoxResult = true;
                        foreach (var item in tableNames)
                        {
                            if (!connectionTableNames.Contains(item))
                            {
                                messageBoxResult = false;
                                break;
                            }
                        }
                        result = messageBoxResult;
                    }
                    catch (Exception)
                    {
                    }
                    break;
                default:
                    break;
            }
            return result;
        }
        public ProjectItem SelectedProjectItem
        {
            get => _selectedProjectItem;
            // Setting this raises "SelectedProjectItem", which MainViewModel_PropertyChanged turns
            // into an ExportToShpCmd refresh once it is subscribed.
            set
            {
                _selectedProjectItem = value;
                OnPropertyChanged("SelectedProjectItem");
            }
        }
        public LayerItem SelectedLayerItem
        {
            get => _selectedLayerItem;
            set
            {
                _selectedLayerItem = value;
                OnPropertyChanged("SelectedLayerItem");
            }
        }

        /// <summary>
        /// Imports chosen .soly files into the working folder. Files that fail CheckSoly or have no
        /// '@' are skipped without a message. When a layer with the same map and layer name already
        /// exists, CopyFilesWindow asks what to do; cancelling skips that file, and any choice
        /// other than replace also skips it. The copies then run in order on one pool thread.
        /// </summary>
        private void AddLayer(object obj) //添加本地数据
        {
            try
            {
                _function.GetPassWords("测试数据.soly");
            }
            catch (Exception ex)
            {
                ModernDialog.ShowMessage(ex.Message, "系统异常              ", MessageBoxButton.OK, Owner);
                return;
            }
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Title = "请选择要添加的数据",
                Filter = "*.soly|*.soly",
                Multiselect = true
            };

            if (openFileDialog.ShowDialog().Value)
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                var taskDic = new Dictionary<string, WorkTask>();
                bool isSameOption = false;
                CopyFilesWindow.HandleOptions handleOption = CopyFilesWindow.HandleOptions.replace;
                foreach (var fileName in openFileDialog.FileNames)
                {
                    var result = CheckSoly(fileName);
                    if (result)
                    {
                        var text = Path.GetFileNameWithoutExtension(fileName);
                        if (text.Contains('@'))
                        {
                            var projectName = text.Split('@')[1];
                            var layerName = text.Split('@')[0];
                            var projectItem = ProjectItems.FirstOrDefault(x => x.Text == projectName);
                            LayerItem layerItem = null;
                            if (projectItem != null)
                            {
                                layerItem = projectItem.Children.FirstOrDefault(x => x.Text == layerName);
                                if (layerItem != null)
                                {
                                    // When the user ticks the "same option" box, the choice is
                                    // reused for later conflicts. For example, with three clashes,
                                    // choosing replace plus that box on the first replaces the
                                    // other two without asking.
                                    if (!isSameOption)
                                    {
                                        var window = new CopyFilesWindow(layerItem.Name, false)
                                        {
                                            Owner = Owner
                                        };
                                        if (!window.ShowDialog().Value)
                                        {
                                            continue;
                                        }
                                        handleOption = window._handleOption;
                                        isSameOption = window._isSameOption;
                                    }
                                    if (handleOption != CopyFilesWindow.HandleOptions.replace)
                                    {
                                        continue;
                                    }
                                }
                            }
                            var workTask = new WorkTask()
                            {
                                State = "导入中：",
                                Name = text,
                                Text = layerName,
                                StateIco = new BitmapImage(new Uri("/ZalvaTia.Resources;Component/Images/transport_upload_lower.png", UriKind.RelativeOrAbsolute)),
                                CancellationTokenSource = new CancellationTokenSource()
                            };
                            WorkTasks.Add(workTask);
                            taskDic.Add(fileName, workTask);
                        }
                    }
                }

                Task.Factory.StartNew(() =>
                {
                    foreach (var item in taskDic)
                    {
                        var text = Path.GetFileNameWithoutExtension(item.Key);
                        if (text.Contains('@'))
                        {
                            var projectName = text.Split('@')[1];
                            var layerName = text.Split('@')[0];
                            var workTask = item.Value;
                            // The destination is the working folder plus the source file name. It
                            // is added to _notWatchFileNames before any file work starts, so the
                            // watcher ignores the delete and create events this import causes.
                            var destFileName = Path.Combine(FileManagement.Directory, Path.GetFileName(item.Key));

                            lock (_notWatchFileNames)
                            {
                                if (!_notWatchFileNames.Contains(destFileName))
                                {
                                    _notWatchFileNames.Add(destFileName);
                                }
                            }
                            try
                            {
                                var projectItem = Application.Current.Dispatcher.Invoke(() => ProjectItems.FirstOrDefault(x => x.Text == projectName), DispatcherPriority.Background);
                                var layerItem = Application.Current.Dispatcher.Invoke(() => projectItem?.Children.FirstOrDefault(x => x.Text == layerName), DispatcherPriority.Background);
                                if (layerItem != null)
                                {
                                    // The old layer file is deleted before the new copy is added.
                                    // If the copy then fails, the old file is already gone.
                                    File.Delete(layerItem.Name);
                                }
                                FileManagement.AddFile(item.Key, new ReportProgressHandler(workTask.ReportProgress), null);
                                // Tree edits happen on the dispatcher. A new layer is checked
                                // again with CheckSoly in the working folder, and a new map is
                                // also written to the map list. A replaced layer gets a new
                                // LayerItem at the same index, which keeps its position in the
                                // list.
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                                {
                                    if (layerItem == null)
                                    {
                                        if (CheckSoly(destFileName))
                                        {
                                            //文件加入地图
                                            if (projectItem == null)//地图不存在
                                            {
                                                projectItem = new ProjectItem(projectName);
                                                ProjectItems.Add(projectItem);
                                                projectItem.PropertyChanged += ProjectItem_PropertyChanged;
                                                projectItem.Children.CollectionChanged += ProjectItemChildren_CollectionChanged;
                                                UpdateSolmFile();
                                            }
                                            //地图已存在
                                            layerItem = new LayerItem(destFileName, true);
                                            layerItem.PropertyChanged += LayerItem_PropertyChanged;
                                            projectItem.Children.Add(layerItem);
                                        }
                                        else
                                        {
                                            Debug.WriteLine(string.Format("打开数据“{0}”失败", destFileName));
                                        }
                                    }
                                    else
                                    {
                                        var index = projectItem.Children.IndexOf(layerItem);
                                        layerItem = new LayerItem(destFileName, true);
                                        layerItem.PropertyChanged += LayerItem_PropertyChanged;
                                        projectItem.Children[index] = layerItem;
                                    }
                                }));
                            }
                            catch (Exception ex)
                            {
                                Application.Current.Dispatcher.Invoke(() => ModernDialog.ShowMessage("导入数据失败！" + ex.Message, "系统异常", MessageBoxButton.OK, Owner));
                            }
                            finally
                            {
                                // The task is always removed and the path taken off the ignore
                                // list, whether the copy worked or not. Removing the path is the
                                // last step, after the tree update has run.
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                                          new Action(delegate
                                          {
                                              workTask.State = "完成";
                                              WorkTasks.Remove(workTask);
                                          }));
                                lock (_notWatchFileNames)
                                {
                                    if (_notWatchFileNames.Contains(destFileName))
                                    {
                                        _notWatchFileNames.Remove(destFileName);
                                    }
                                }
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Adding or removing children can change whether any Editable layer exists, so the export
        /// command is re-queried. BeginInvoke queues this without waiting.
        /// </summary>
        private void ProjectItemChildren_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                                          new Action(delegate
                                                          {
                                                              ExportToShpCmd.RaiseCanExecuteChanged();
                                                          }));
        }

        public void RefreshProjectItems()
        {
            IsLoadedItems = Visibility.Visible;
            // Loading runs on a pool thread; ProjectItems.Clear and the adds go through the
            // dispatcher. The map list file is read first so that projects listed there appear
            // even when they have no layers.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Clear runs first and blocks until done, so maps from the list file and from
                    // .soly names are added to an empty collection. The shared projectItem
                    // variable is reused across these closures.
                    Application.Current.Dispatcher.Invoke(new Action(ProjectItems.Clear));
                    ProjectItem projectItem = null;
                    var solmFile = FileManagement.GetFiles(solmName);
                    if (solmFile.Count > 0)
                    {
                        if (File.Exists(solmFile[0]))
                        {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background,
                         new Action(delegate
                         {
                             string solmText = File.ReadAllText(solmFile[0]);
                             if (!string.IsNullOrEmpty(solmText))
                             {
                                 // Each name in the JSON array becomes its own map, so a name
                                 // listed twice gives two maps with the same text.
                                 var projectNames = JavaScriptSerializer.Deserialize<List<string>>(solmText);
                                 foreach (var projectName in projectNames)
                                 {
                                     projectItem = new ProjectItem(projectName);
                                     ProjectItems.Add(projectItem);
                                     projectItem.PropertyChanged += ProjectItem_PropertyChanged;
                                     projectItem.Children.CollectionChanged += ProjectItemChildren_CollectionChanged;
                                 }
                             }
                         }));
                        }
                    }
                    // Every .soly file with '@' is checked with CheckSoly on this pool thread.
                    // Valid ones are queued with BeginInvoke, which finds or creates the map by
                    // its text and appends the layer.
                    foreach (var fileName in FileManagement.GetFiles(".soly"))
                    {
                        var baseName = Path.GetFileNameWithoutExtension(fileName);
                        if (baseName.Contains('@'))
                        {
                            var projectName = baseName.Split('@')[1];
                            var checkResult = CheckSoly(fileName);//soly文件内容检测
                            if (checkResult)
                            {
                                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                                {
                                    projectItem = ProjectItems.FirstOrDefault(x => x.Text == projectName);
                                    if (projectItem == null)
                                    {
                                        projectItem = new ProjectItem(projectName);
                                        ProjectItems.Add(projectItem);
                                        projectItem.PropertyChanged += ProjectItem_PropertyChanged;
                                        projectItem.Children.CollectionChanged += ProjectItemChildren_CollectionChanged;
                                    }
                                    var layerItem = new LayerItem(fileName, false);
                                    layerItem.PropertyChanged += LayerItem_PropertyChanged;
                                    projectItem.Children.Add(layerItem);
                                    OnPropertyChanged("ProjectItems");

                                }));

                            }
                        }
                    }
                    // These subscriptions are added on each call of this method, after the list
                    // file has been read.
                    ProjectItems.CollectionChanged += ProjectItems_CollectionChanged;
                    this.PropertyChanged += MainViewModel_PropertyChanged;
                    if (ProjectItems.Count > 0)
                    {
                        // Selecting the first map goes through ProjectItem_PropertyChanged, which
                        // starts loading layer types for that map's children.
                        ProjectItems[0].IsSelected = true;
                    }
                    IsLoadedItems = Visibility.Hidden;
                    OnPropertyChanged("ProjectItems");
                    // The list file is rewritten on the dispatcher to match the loaded projects.
                    // Projects that came only from .soly names are not yet included at this point.
                    Application.Current.Dispatcher.Invoke(new Action(UpdateSolmFile));
                }
                catch (Exception ex)
                {
                    IsLoadedItems = Visibility.Hidden;
                    Application.Current.Dispatcher.Invoke(() => ModernDialog.ShowMessage("加载地图失败！" + ex.Message, "系统异常", MessageBoxButton.OK, Owner));
                }
            });
        }

        /// <summary>
        /// Searches the visual tree depth first. Each child is tested before its own subtree, and
        /// the first element of type T whose Name equals name exactly is returned. Null means no
        /// match.
        /// </summary>
        public static T FindChild<T>(DependencyObject obj, string name) where T : FrameworkElement
        {
            for (int iloop = 0; iloop < VisualTreeHelper.GetChildrenCount(obj); iloop++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, iloop);
                if (child != null && child is T && (child as T).Name.Equals(name))
                {
                    return (T)child;
                }
                T childOfChild = FindChild<T>(child, name);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }

        /// <summary>
        /// The map list is rewritten from ProjectItems. It is deleted first and then written; with
        /// no projects it holds an empty list.
        /// </summary>
        private void UpdateSolmFile()
        {
            // Writes the map names as a JSON array, e.g. ["city","farm"], into the .solm file in
            // the working folder. It reads ProjectItems, and each caller shown runs it on the UI
            // thread or through the dispatcher. The watcher only watches .soly files, so this
            // write raises no watcher event.
            var solmPath = Path.Combine(_fileManagement.Directory, solmName);
            var projectNames = ProjectItems.Select(p => p.Text).ToList();
            var solmText = JavaScriptSerializer.Serialize(projectNames);
            //编辑文本方式创建
            File.Delete(solmPath);
            File.WriteAllText(solmPath, solmText);
        }
        /// <summary>
        /// Only a change to true sets SelectedLayerItem. Unchecking a layer leaves it as the
        /// selected layer, so the layer commands stay enabled until another layer is checked.
        /// </summary>
        private void LayerItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsSelected":
                    var layerItem = sender as LayerItem;
                    if (layerItem != null)
                    {
                        if (layerItem.IsSelected)
                        {
                            SelectedLayerItem = layerItem;
                        }
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Selecting a project starts loading the layer types of its children on a pool thread, from
        /// a copy of the list taken on the dispatcher.
        /// </summary>
        private void ProjectItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsSelected":
                    var projectItem = sender as ProjectItem;
                    if (projectItem != null)
                    {
                        if (projectItem.IsSelected)
                        {
                            Task.Factory.StartNew(() =>
                            {
                                foreach (var item in Application.Current.Dispatcher.Invoke(() => projectItem.Children.ToList(), DispatcherPriority.Background))
                                {
                                    item.InitLayerType();
                                }
                            });
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        public DelegateCommand AddLayerCmd { get; private set; }
        public DelegateCommand CreateLayerCmd { get; private set; }
        public DelegateCommand DeleteSelectedLayersCmd { get; private set; }
        public DelegateCommand DeleteSelectedProjectsCmd { get; private set; }
        public DelegateCommand CreateSelectedProjectsCmd { get; private set; }
        public DelegateCommand SelectedAllLayersCmd { get; private set; }
        public DelegateCommand ExportSelectedLayersCmd { get; private set; }
        public DelegateCommand OpenSelectedLayerDirectoryCmd { get; private set; }
        public DelegateCommand ExportToShpCmd { get; private set; }
        public DelegateCommand LogoutCmd { get; private set; }
        public DelegateCommand GetCurrentVersionCmd { get; private set; }
        public DelegateCommand GetUpdateCmd { get; private set; }
        public DelegateCommand AdminManagerCmd { get; private set; }


        /// <summary>
        /// File name of the JSON map list kept in the working folder. RefreshProjectItems reads it
        /// and UpdateSolmFile rewrites it.
        /// </summary>
        private string solmName = "sunvomaps.solm";
        private Visibility _isLoginOut;
        public Visibility IsLoginOut
        {
            get => _isLoginOut;
            set
            {
                _isLoginOut = value;
                OnPropertyChanged("IsLoginOut");
            }
        }
        private HttpServer _httpServer;
        public HttpServer HttpServer
        {
            get => _httpServer;
            set
            {
                _httpServer = value;
                OnPropertyChanged("HttpServer");
            }
        }
        private FileManagement _fileManagement;
        public FileManagement FileManagement
        {
            get => _fileManagement;
            set
            {
                _fileManagement = value;
                OnPropertyChanged("FileManagement");
            }
        }
        private ObservableCollection<ProjectItem> _projectItems;
        public ObservableCollection<ProjectItem> ProjectItems
        {
            get => _projectItems;
            set
            {
                _projectItems = value;
                OnPropertyChanged("ProjectItems");
            }
        }
        private Visibility _isLoadedItems;
        public Visibility IsLoadedItems
        {
            get => _isLoadedItems;
            set
            {
                _isLoadedItems = value;
                OnPropertyChanged("IsLoadedItems");
            }
        }
        private ObservableCollection<WorkTask> _workTasks;
        public ObservableCollection<WorkTask> WorkTasks
        {
            get => _workTasks;
            set
            {
                _workTasks = value;
                OnPropertyChanged("WorkTasks");
            }
        }

        private BitmapImage _qrCode;
        public BitmapImage QrCode
        {
            get => _qrCode;
            set
            {
                _qrCode = value;
                OnPropertyChanged("QrCode");
            }
        }
        private string _dogExpireDateTip;
        public string DogExpireDateTip
        {
            get
            {
                return _dogExpireDateTip;
            }
            set
            {
                _dogExpireDateTip = value;
                OnPropertyChanged("DogExpireDateTip");
            }
        }
        private string _dogID;
        public string DogID
        {
            get
            {
                return _dogID;
            }
            set
            {
                _dogID = value;
                OnPropertyChanged("DogID");
            }
        }
        /// <summary>
        /// Gives the .soly passwords. Calls with the fixed sample name are used only as a probe
        /// that passwords can be derived, and they throw when they cannot.
        /// </summary>
        private Function _function;
        private bool _isTransfering;
        public bool IsTransfering
        {
            get
            {
                return _isTransfering;
            }
            set
            {
                _isTransfering = value;
                OnPropertyChanged("IsTransfering");
            }
        }
        private bool _isProgressOpened;
        public bool IsProgressOpened
        {
            get
            {
                return _isProgressOpened;
            }
            set
            {
                _isProgressOpened = value;
                OnPropertyChanged("IsProgressOpened");
            }
        }
        private Visibility _qrCodeVisibility;
        public Visibility QrCodeVisibility
        {
            get
            {
                return _qrCodeVisibility;
            }
            set
            {
                _qrCodeVisibility = value;
                OnPropertyChanged("QrCodeVisibility");
            }
        }

        #region 数据显示相关绑定属性
        //名字
        public string UserName
        {
            // Reads through LoginHelper.CurrentUser on each access, so a null current user throws
            // here. The setter changes the shared user object itself.
            get
            {
                return CurrentUser.username;
            }
            set
            {
                CurrentUser.username = value;
                OnPropertyChanged("UserName");
            }
        }
        #endregion

        /// <summary>
        /// Full paths of files being imported, locked on the list itself. AddLayer adds and removes
        /// entries on its pool thread, and Watcher_FileChanged reads them to skip those files.
        /// </summary>
        private List<string> _notWatchFileNames;
        private ProjectItem _selectedProjectItem;
        private LayerItem _selectedLayerItem;
    }
}
