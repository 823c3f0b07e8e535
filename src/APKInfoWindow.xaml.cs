/*
 * Shows the details of an APK file, lets the user edit its upload settings and uploads it with a
 * cancelable progress dialog. Details come from the apkInfo property and the file at
 * UploadFilePath; both must be set before the window loads, because Window_Loaded calls setInfo.
 * Publishing reads the form on the UI thread, then sends the file on a BackgroundWorker. The
 * worker reports progress to the dialog, and its completion handler parses the JSON reply. While
 * the app has no public setting, each shortcut edit of at least four characters starts a server
 * check that can disable publishing. The parent window is hidden while this window is open and
 * shown again when it closes.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Iteedee.ApkReader;
using Melrivik.Constants;
using Melrivik.Common;
using Melrivik.Models;
using Newtonsoft.Json.Linq;

namespace Melrivik
{
    public partial class APKInfoWindow : MetroWindow
    {
        /// <summary>
        /// Created in uploadRequest before the worker starts; the progress and completion handlers
        /// both use it, so it is null until the first publish.
        /// </summary>
        private ProgressDialogController controller;
        private MetroWindow parentWindow;

        /// <summary>
        /// The parent is kept so it can be hidden on load and shown again on back, close or a
        /// successful upload.
        /// </summary>
        public APKInfoWindow(MetroWindow parentWindow)
        {
            this.parentWindow = parentWindow;
            InitializeComponent();
        }

        public ApkInfo apkInfo
        {
            get;
            set;
        }
        public string UploadFilePath
        {
            get;
            set;
        }

        public void setInfo()
        {
            tbBaseUrl.Text = PGYConstant.RES;
            txtName.Text = apkInfo.label;
            lblVersion.Content = apkInfo.versionName + "（" + apkInfo.versionCode + "）";
            lblIdentify.Content = apkInfo.packageName;
            tbShortCut.Text = apkInfo.Shortcut;
            // The shortcut can only be edited while no public setting exists;
            // tbShortCut_TextChanged validates it only under the same condition.
            if (string.IsNullOrEmpty(apkInfo.Publish_to_public))
            {
                tbShortCut.IsEnabled = true;
            }
            else 
            {
                tbShortCut.IsEnabled = false;
            }

            // The stored icon path is used as an absolute Uri; otherwise the packaged default icon
            // is shown.
            if (!string.IsNullOrEmpty(apkInfo.IconOriginPath))
            {
                //加载到Image当中
                imgIcon.Source = new BitmapImage(new Uri(apkInfo.IconOriginPath));
            }
            else
            {
                imgIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/app_default_icon.png"));
            }

            // The file is opened only to read its length. Sizes under 1 MiB are shown in K and
            // larger ones in M, rounded to two decimals: 512000 bytes gives "500K", and 1572864
            // bytes gives "1.5M".
            FileStream fileTemp = new FileStream(UploadFilePath, FileMode.Open, FileAccess.Read);
            String fileSize = String.Empty;
            if (fileTemp.Length < 1024 * 1024)
            {
                fileSize = Math.Round(fileTemp.Length / (1024.0), 2) + "K";
            }
            else
            {
                fileSize = Math.Round(fileTemp.Length / (1024.0) / (1024.0), 2) + "M";
            }
            fileTemp.Close();
            FileInfo fileInfo = new FileInfo(UploadFilePath);
            lblCreateTime.Content = fileInfo.LastWriteTime.ToString();
            lblSize.Content = fileSize;

            // The combo index is the stored value minus one, so "2" selects index 1;
            // initBackgoundWorker adds the one back.
            if (!string.IsNullOrEmpty(apkInfo.Publish_to_public) && ValidateUtils.isNumber(apkInfo.Publish_to_public))
            {
                cbPublishToPublic.SelectedIndex = int.Parse(apkInfo.Publish_to_public) - 1;
            }
            txtPassword.Password = apkInfo.InstallPassword;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.parentWindow.Hide();
            // Makes Enter trigger Publish.
            btnPublish.IsDefault = true;
            setInfo();
        }

        private void btnPublish_Click(object sender, RoutedEventArgs e)
        {
            uploadRequest();
        }

        private async void uploadRequest()
        {
            var mySettings = new MetroDialogSettings()
            {

                NegativeButtonText = "取消"
            };
            // The dialog must be open before the worker starts, because the progress handler
            // writes to controller.
            controller = await DialogManager.ShowProgressAsync(this, "正在上传...", "", true, mySettings);

            controller.SetProgress(0);
            controller.SetCancelable(true);

            initBackgoundWorker(UploadFilePath);
        }

        private BackgroundWorker worker;
        private string result;

        private void initBackgoundWorker(string fileName)
        {

            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;

            // Form values are copied here because DoWork runs off the UI thread and must not read
            // controls.
            string isPublishToPublic = (cbPublishToPublic.SelectedIndex + 1) + "";
            string password = txtPassword.Password;
            string description = txtDescription.Text;
            string shortcut = tbShortCut.Text;
            string name = txtName.Text;
            

            worker.DoWork += (s, ev) =>
            {
                NameValueCollection nv = new NameValueCollection();
                nv.Add("_api_key", PGYConstant.API_KEY);
                nv.Add("uKey", UserModel.GetCurentUser().userKey);
                nv.Add("isPublishToPublic", isPublishToPublic);
                nv.Add("password", password);
                nv.Add("updateDescription", description);
                nv.Add("shortcut", shortcut);
                nv.Add("name", name);
                // The reply is kept in a field because the completion handler reads it from there
                // rather than from e.Result.
                result = HttpUploadFile(PGYConstant.APPUPLOAD, fileName, "file", nv, s, worker);
            };
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

            // Must be set before RunWorkerAsync, since ReportProgress throws on a worker that does
            // not report progress.
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        public string HttpUploadFile(string url, string file, string paramName, NameValueCollection nv, object s, BackgroundWorker bw)
        {
            return PGYHttpRequest.HttpUploadFile(url, file, "file", nv, bw);
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress arrives as 0 to 100 and the dialog takes 0 to 1: a report of 45 sets 0.45
            // and shows "45%".
            this.controller.SetProgress(e.ProgressPercentage / 100.0);
            this.controller.SetMessage(e.ProgressPercentage + "%");
            // A cancel press is passed on only when the next progress report arrives. CancelAsync
            // only sets CancellationPending on the worker.
            if (this.controller.IsCanceled)
            {
                this.worker.CancelAsync();
            }
        }

        private async void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string downBaseUrl = string.Empty;
            // The dialog closes whatever the outcome. An empty reply or a code other than "0"
            // leaves this window open with no message.
            await controller.CloseAsync();
            if (!string.IsNullOrWhiteSpace(result))
            {
                JObject json = JObject.Parse(result);

                if ("0".Equals(json["code"].ToString()))
                {
                    // The download page address is the resource base joined with the
                    // appShortcutUrl returned by the server.
                    downBaseUrl = PGYConstant.RES + json["data"]["appShortcutUrl"].ToString();

                    var mySettings = new MetroDialogSettings()
                    {

                        AffirmativeButtonText = "否",
                        NegativeButtonText = "是"
                    };
                    var dialogResult = await MahApps.Metro.Controls.Dialogs.DialogManager.ShowMessageAsync(this, "", "上传完成，是否在浏览器中打开下载页面？", MessageDialogStyle.AffirmativeAndNegative, mySettings);
                    if (dialogResult == MessageDialogResult.Negative)
                    {
                        // If no default browser path is found, the page is not opened, but the
                        // upload still counts as finished.
                        string defaultBrowerPath = BrowserUtils.GetDefaultWebBrowserFilePath();
                        if (!string.IsNullOrEmpty(defaultBrowerPath))
                        {
                            Process.Start(defaultBrowerPath, downBaseUrl);
                        }
                    }

                    // Closing this window also fires MetroWindow_Closed, which shows the parent as
                    // well.
                    Common.AppSingleton.hasNewUpload = true;
                    this.Close();
                    parentWindow.Show();
                }
                
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            this.parentWindow.Show();
            this.Close();
        }

        /// <summary>
        /// The reply of the availability check for the text still in the box; a check started
        /// while typing whose text has changed since decides nothing.
        /// </summary>
        string appkeyResult;
        /// <summary>
        /// Sends the shortcut, URL-escaped, with the API key as a form-encoded body. Each
        /// qualifying keystroke starts its own worker. A reply is applied only if it did not fail
        /// and the box still holds the text it was sent for, so late replies for older text are
        /// dropped.
        /// </summary>
        private void getAppKeyByShortcut()
        {
            BackgroundWorker worker = new BackgroundWorker();
            string url = PGYConstant.APPKEYBYSHORTCUT;
            string shortcut = tbShortCut.Text;
            string paraUrlCoded = "shortcut={0}&_api_key={1}";
            paraUrlCoded = string.Format(paraUrlCoded, Uri.EscapeDataString(shortcut), PGYConstant.API_KEY);

            worker.DoWork += (s, ev) =>
            {
                ev.Result = PGYHttpRequest.ProcessRequest(url, paraUrlCoded);
            };
            worker.RunWorkerCompleted += (s, ev) =>
            {
                if (ev.Error == null && shortcut.Equals(tbShortCut.Text))
                {
                    appkeyResult = (string)ev.Result;
                    worker_RunWorkerAppKeyCompleted(s, ev);
                }
            };

            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Code "0" with an appKey means the shortcut already belongs to an app, so publishing is
        /// blocked. Any other code clears the error and allows publishing. An empty reply changes
        /// nothing.
        /// </summary>
        private void worker_RunWorkerAppKeyCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(appkeyResult))
            {
                JObject json = JObject.Parse(appkeyResult);

                if ("0".Equals(json["code"].ToString()))
                {
                    string appKey = json["data"]["appKey"].ToString();

                    imgShortcutErrorIcon.Visibility = System.Windows.Visibility.Visible;
                    btnPublish.IsEnabled = false;
                    this.spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                    this.lblError.Content = "网址后缀不符合规则，或者已经被占用";
                    return;
                }
                else
                {
                    imgShortcutErrorIcon.Visibility = System.Windows.Visibility.Hidden;
                    btnPublish.IsEnabled = true;
                    this.spErrorMsg.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Under four characters, for example "abc", an error is shown and publishing is disabled.
        /// "abcd" clears the error and re-enables Publish, then starts the server check, which may
        /// disable it again.
        /// </summary>
        private void tbShortCut_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(apkInfo.Publish_to_public))
            {
                if (tbShortCut.Text.Length < 4)
                {
                    imgShortcutErrorIcon.Visibility = System.Windows.Visibility.Visible;
                    this.spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                    this.lblError.Content = "短链接至少包含4个字符";
                    btnPublish.IsEnabled = false;
                    return;
                }
                else
                {
                    imgShortcutErrorIcon.Visibility = System.Windows.Visibility.Hidden;
                    this.spErrorMsg.Visibility = System.Windows.Visibility.Collapsed;
                    this.lblError.Content = "";
                    btnPublish.IsEnabled = true;
                    getAppKeyByShortcut();
                }
            }
        }

        /// <summary>
        /// Runs however the window closes, including from the title bar, so the parent is always
        /// shown again.
        /// </summary>
        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            this.parentWindow.Show();
        }
    }
}
