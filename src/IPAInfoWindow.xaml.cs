/*
 * Shows the details of one package file and its publish options, then uploads the file with those
 * options and reports the outcome. The caller must set ipaInfo and UploadFilePath before the
 * window loads, because Window_Loaded calls setInfo, which reads both. Publish starts a progress
 * dialog and a BackgroundWorker. The worker posts the form values and the file, and its completion
 * handler parses the JSON reply. While the short link can still be edited, each change is checked
 * for length and then against the server; either check can disable Publish. The parent window is
 * hidden while this one is open.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Melrivik.Common;
using Melrivik.Constants;
using Melrivik.Models;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace Melrivik
{
    /// <summary>
    /// IPAInfoWindow.xaml 的交互逻辑
    /// </summary>
    public partial class IPAInfoWindow : MetroWindow
    {
        /// <summary>
        /// Progress dialog created in uploadRequest. The progress and completion handlers use it,
        /// so it stays null until Publish is first pressed.
        /// </summary>
        private ProgressDialogController controller;
        /// <summary>
        /// Replaced on every Publish; worker_ProgressChanged cancels whichever worker is stored
        /// here.
        /// </summary>
        private BackgroundWorker worker;
        /// <summary>
        /// Raw reply text. The upload worker writes it on its own thread, and
        /// worker_RunWorkerCompleted reads it after the worker ends.
        /// </summary>
        private string result;
        /// <summary>
        /// Set only by short-link checks whose text still matches the box, then read by
        /// worker_RunWorkerAppKeyCompleted.
        /// </summary>
        private string appkeyResult;
        /// <summary>
        /// Hidden on load. It is shown again by Back, by a successful upload and by the Closed
        /// handler.
        /// </summary>
        private MetroWindow parentWindow;

        /// <summary>
        /// Must be non-null before loading, since setInfo and tbShortCut_TextChanged dereference it
        /// without a check.
        /// </summary>
        public Models.IpaInfo ipaInfo { get; set; }
        /// <summary>
        /// Must name a readable file: setInfo opens it to measure its size, and the worker uploads
        /// it.
        /// </summary>
        public string UploadFilePath { get; set; }

        public IPAInfoWindow(MetroWindow parentWindow)
        {
            this.parentWindow = parentWindow;
            InitializeComponent();
          
        }

        public void setInfo()
        {
            tbBaseUrl.Text = PGYConstant.RES;

            txtName.Text = ipaInfo.Name;
            lblVersion.Content = ipaInfo.Version;
            lblIdentify.Content = ipaInfo.Identifier;
            tbShortCut.Text = ipaInfo.Shortcut;

            //第一次上传允许编辑短链接
            if (string.IsNullOrEmpty(ipaInfo.Publish_to_public))
            {
                tbShortCut.IsEnabled = true;
            }
            else
            {
                tbShortCut.IsEnabled = false;
            }
            // Prefers IconFixedPath, then IconOriginPath. If Icon is set but neither file exists,
            // the image is left as it was. An empty Icon uses the packaged default image.
            if (!string.IsNullOrEmpty(ipaInfo.Icon))
            {
                if (File.Exists(ipaInfo.IconFixedPath))
                {
                    imgIcon.Source = new BitmapImage(new Uri(ipaInfo.IconFixedPath));
                }
                else if (File.Exists(ipaInfo.IconOriginPath))
                {
                    imgIcon.Source = new BitmapImage(new Uri(ipaInfo.IconOriginPath));
                }
            }
            else
            {
                imgIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/app_default_icon.png"));
            }
            

            // Sizes under 1 MiB are shown in K, larger ones in M, each rounded to two places; e.g.
            // 524288 bytes gives "512K" and 3145728 bytes gives "3M".
            FileStream fs = new FileStream(UploadFilePath, FileMode.Open, FileAccess.Read);
            string size = string.Empty;
            if (fs.Length < 1048576)
            {
                size = Math.Round(fs.Length / 1024.0, 2) + "K";
            }
            else
            {
                size = Math.Round(fs.Length / 1024.0 / 1024.0, 2) + "M";
            }
            fs.Close();

            FileInfo fi = new FileInfo(UploadFilePath);
            lblCreateTime.Content = fi.LastWriteTime.ToString();
            lblSize.Content = size;


            // The choices depend on is_in_house: "1" offers values 1, 2 and 3; "2" offers only 2
            // and 3; any other value leaves the list empty.
            ArrayList options = new ArrayList();
            if ("1".Equals(AppSingleton.is_in_house))
            {
                ListItemModel item = new ListItemModel();
                item.TextField = "企业签名发布";
                item.ValueField = "1";
                options.Add(item);

                ListItemModel item2 = new ListItemModel();
                item2.TextField = "直接发布";
                item2.ValueField = "2";
                options.Add(item2);

                ListItemModel item3 = new ListItemModel();
                item3.TextField = "仅自己安装";
                item3.ValueField = "3";
                options.Add(item3);
            }
            else if ("2".Equals(AppSingleton.is_in_house))
            {
                ListItemModel item1 = new ListItemModel();
                item1.TextField = "直接发布";
                item1.ValueField = "2";
                options.Add(item1);

                ListItemModel item2 = new ListItemModel();
                item2.TextField = "仅自己安装";
                item2.ValueField = "3";
                options.Add(item2);
            }

            //添加发布范围
            cbPublishRange.ItemsSource = options;
            cbPublishRange.DisplayMemberPath = "TextField";  //显示字段
            cbPublishRange.SelectedValuePath = "ValueField";  //返回字段

            // A stored numeric range is selected as is, except that under is_in_house "2" a stored
            // 1 is replaced by 2, since that list has no 1. Without a numeric range, the default
            // is 2 under "2" and 1 otherwise.
            if (!string.IsNullOrEmpty(ipaInfo.Publish_range) && ValidateUtils.isNumber(ipaInfo.Publish_range))
            {
                if ("2".Equals(AppSingleton.is_in_house))
                {
                    if ("1".Equals(ipaInfo.Publish_range))
                    {
                        cbPublishRange.SelectedValue = 2;
                    }
                    else
                    {
                        cbPublishRange.SelectedValue = ipaInfo.Publish_range;
                    }
                }
                else
                {
                    cbPublishRange.SelectedValue = ipaInfo.Publish_range;
                }
                
            }
            else
            {
                if ("2".Equals(AppSingleton.is_in_house))
                {
                    cbPublishRange.SelectedValue = 2;
                }
                else
                {
                    cbPublishRange.SelectedValue = 1;
                }
                
            }


            // The stored value is 1-based and the combo index 0-based, so "2" selects index 1;
            // initBackgoundWorker adds the 1 back.
            if (!string.IsNullOrEmpty(ipaInfo.Publish_to_public) && ValidateUtils.isNumber(ipaInfo.Publish_to_public))
            {
                cbPublishToPublic.SelectedIndex = int.Parse(ipaInfo.Publish_to_public)-1;
            }

            txtPassword.Password = ipaInfo.InstallPassword;
           

          
        }

        /// <summary>
        /// Setting Publish as the default button lets Enter start the upload.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.parentWindow.Hide();
            btnPublish.IsDefault = true;
            
            setInfo();
        }

        private void btnPublish_Click(object sender, RoutedEventArgs e)
        {
            uploadRequest();
            
            
        }

        /// <summary>
        /// 请求
        /// </summary>
        private async void uploadRequest()
        {
            var settings = new MetroDialogSettings
            {
                NegativeButtonText = "取消",
            };

            

            // The dialog's cancel flag is only read in worker_ProgressChanged, so a cancel is
            // acted on at the next progress report.
            controller = await this.ShowProgressAsync("正在上传...", "", true, settings);
            controller.SetProgress(0.0);
            controller.SetCancelable(true);

            this.initBackgoundWorker(this.UploadFilePath);
        }

        /// <summary>
        /// The form values are read here on the UI thread and captured by the DoWork lambda, since
        /// the worker thread cannot touch the controls.
        /// </summary>
        private void initBackgoundWorker(string fileName)
        {
            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;

            string isPublishToPublic = (cbPublishToPublic.SelectedIndex+1).ToString();
            string publishRange = cbPublishRange.SelectedValue.ToString();
            string password = txtPassword.Password;
            string description = txtDescription.Text;
            string shortcut = tbShortCut.Text;
            string name = txtName.Text;

            worker.DoWork += (s, ev) =>
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("_api_key", PGYConstant.API_KEY);
                nvc.Add("uKey", UserModel.GetCurentUser().userKey);
                nvc.Add("isPublishToPublic", isPublishToPublic);
                nvc.Add("publishRange", publishRange);
                nvc.Add("password", password);
                nvc.Add("updateDescription", description);
                nvc.Add("shortcut", shortcut);
                nvc.Add("name", name);
                // The worker is passed along so the upload can report progress and see
                // cancellation; the reply lands in the result field.
                this.result = HttpUploadFile(PGYConstant.APPUPLOAD, fileName, "file", nvc, s, worker);
            };

            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Forwards to PGYHttpRequest.HttpUploadFile with the literal form field name "file".
        /// </summary>
        public string HttpUploadFile(string url, string file, string paramName, NameValueCollection nv, object s, BackgroundWorker bw)
        {
            return PGYHttpRequest.HttpUploadFile(url, file, "file", nv, bw);
        }

        /// <summary>
        /// Progress arrives as 0–100 and the dialog takes 0–1; e.g. 45 becomes 0.45 and the message
        /// "45%".
        /// </summary>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            controller.SetProgress(e.ProgressPercentage * 0.01);
            controller.SetMessage(e.ProgressPercentage + "%");
            if (controller.IsCanceled)
            {
                worker.CancelAsync();
            }
        }

        /// <summary>
        /// The dialog is closed first. An empty or whitespace reply shows nothing and leaves this
        /// window open.
        /// </summary>
        private async void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            await controller.CloseAsync();
            string downloadUrl = string.Empty;
            if (!string.IsNullOrWhiteSpace(result))
            {
                var settings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "否",
                    NegativeButtonText = "是",
                };

                dynamic json = Newtonsoft.Json.Linq.JObject.Parse(result);

                // A code of "0" counts as success, and data.appShortcutUrl is appended to
                // PGYConstant.RES to form the download page address.
                if ("0".Equals(json["code"].ToString()))
                {
                    downloadUrl = PGYConstant.RES + json["data"]["appShortcutUrl"].ToString();
                    
                    // The labels are swapped: the affirmative button reads "否" (no) and the
                    // negative one "是" (yes), so a Negative result means the user chose to open
                    // the page.
                    MessageDialogResult dialogResult = await this.ShowMessageAsync("", "上传完成，是否在浏览器中打开下载页面？", MessageDialogStyle.AffirmativeAndNegative, settings);
                    if (dialogResult == MessageDialogResult.Negative)
                    {
                        String path = BrowserUtils.GetDefaultWebBrowserFilePath();
                        if (!string.IsNullOrEmpty(path))
                        {
                            // The browser executable is started with the address as its argument.
                            // Nothing opens if no default browser path is found.
                            Process.Start(path, downloadUrl);
                        }
                    }
                    

                    //设置上传成功标志为true,让AppsWindow知道需要重新获取应用列表
                    AppSingleton.hasNewUpload = true;

                    // Closing also raises MetroWindow_Closed, which shows the parent, so the
                    // parent is shown twice on this path.
                    this.Close();

                    this.parentWindow.Show();
                    

                }
                else
                {
                    // On failure, the server's message is shown and the window stays open, so the
                    // user can change the form and publish again.
                    MessageBoxEx.Show(this, json["message"].ToString());
                }
            }

        }

        /// <summary>
        /// The parent is shown before closing; the Closed handler shows it again.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            this.parentWindow.Show();
            this.Close();
        }

        //短链接可用性
        private void getAppKeyByShortcut()
        {
            // A local worker, separate from the upload field. Every check gets a new one, so
            // several checks can be in flight at once.
            BackgroundWorker worker = new BackgroundWorker();

            string url = PGYConstant.APPKEYBYSHORTCUT;
            string shortcut = tbShortCut.Text;

            string paraUrlCoded = "shortcut={0}&_api_key={1}";
            // The shortcut is URL-escaped so any character survives the form encoding; e.g. "my
            // app" is sent as "my%20app".
            paraUrlCoded = string.Format(paraUrlCoded,Uri.EscapeDataString(shortcut),PGYConstant.API_KEY);


            worker.DoWork += (s, ev) =>
            {
                ev.Result = PGYHttpRequest.ProcessRequest(url, paraUrlCoded);
                
            };
            // Only the reply for the text still in the box decides the state shown; a check whose
            // text has changed since it started is dropped.
            worker.RunWorkerCompleted += (s, ev) =>
            {
                if (ev.Error == null && shortcut.Equals(tbShortCut.Text))
                {
                    this.appkeyResult = (string)ev.Result;
                    worker_RunWorkerAppKeyCompleted(s, ev);
                }
            };
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        private void worker_RunWorkerAppKeyCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A code of "0" means the server found an appKey for this shortcut, so it is treated
            // as taken and Publish is disabled. Any other code treats the shortcut as free and
            // re-enables Publish.
            if (!string.IsNullOrWhiteSpace(appkeyResult))
            {
                dynamic json = Newtonsoft.Json.Linq.JObject.Parse(appkeyResult);

                if ("0".Equals(json["code"].ToString()))
                {
                    string appKey = json["data"]["appKey"].ToString();
                    imgShortcutErrorIcon.Visibility = Visibility.Visible;
                    btnPublish.IsEnabled = false;
                    spErrorMsg.Visibility = Visibility.Visible;
                    lblError.Content = "网址后缀不符合规则，或者已经被占用";
                }
                else
                {
                    imgShortcutErrorIcon.Visibility = Visibility.Hidden;
                    btnPublish.IsEnabled = true;
                    spErrorMsg.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Only runs checks on a first upload, when Publish_to_public is empty. Shorter text is
        /// rejected locally without asking the server; e.g. "abc" disables Publish, while "abcd"
        /// enables it and starts a server check.
        /// </summary>
        private void tbShortCut_TextChanged(object sender, TextChangedEventArgs e)
        {
            //第一次上传允许编辑短链接
            if (string.IsNullOrEmpty(ipaInfo.Publish_to_public))
            {
                if (tbShortCut.Text.Length < 4)
                {
                    imgShortcutErrorIcon.Visibility = Visibility.Visible;
                    spErrorMsg.Visibility = Visibility.Visible;
                    lblError.Content = "短链接至少包含4个字符";
                    btnPublish.IsEnabled = false;

                }
                else
                {
                    imgShortcutErrorIcon.Visibility = Visibility.Hidden;
                    spErrorMsg.Visibility = Visibility.Collapsed;
                    lblError.Content = "";
                    btnPublish.IsEnabled = true;
                    // A check is started for every change of 4 or more characters; the one for
                    // the current text sets appkeyResult, which the completion handler then reads.
                    getAppKeyByShortcut();


                }
            }
        }

        /// <summary>
        /// Runs on every close path, so the parent reappears whether the user went back, closed the
        /// window or finished an upload.
        /// </summary>
        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            this.parentWindow.Show();
        }

       

    }
}
