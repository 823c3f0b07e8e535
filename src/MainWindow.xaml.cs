/*
 * Main window of a desktop uploader for .apk and .ipa packages: it switches the UI between
 * logged-in and logged-out states, takes a package from a file dialog or a drop, reads it on a
 * background worker, then posts its identifier to an upload-prepare endpoint and opens an info
 * window with the merged response. Control passes from parseApp to BeginProcessing, the reader
 * worker, worker_RunWorkerCompleted, generateShortCut and worker_RunWorkerShortcutCompleted. These
 * steps share the fields filePathUpload, type, info, ipaInfo, result and controller. A separate
 * login check runs through validateLogin and writes loginResult. The window hook keeps drag-drop
 * messages from lower-privilege processes from being blocked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Iteedee.ApkReader; 
using Melrivik;
using System.IO;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using MahApps.Metro.Controls;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;
using Melrivik.Models;
using Melrivik.Common;
using Melrivik.Constants;

namespace Melrivik
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Package path being handled. The dialog, drag enter and drop set it, the reader worker
        /// and the info window read it, and drag leave or a successful shortcut response resets it
        /// to empty.
        /// </summary>
        private string filePathUpload = string.Empty;

        /// <summary>
        /// Set by BeginProcessing once the progress dialog is shown; EndProcessing closes that
        /// dialog through it.
        /// </summary>
        private ProgressDialogController controller;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr ChangeWindowMessageFilter(UInt32 message, UInt32 dwFlag);

        /// <summary>
        /// Message numbers and the MSGFLT_ADD flag passed to ChangeWindowMessageFilter, so drop and
        /// copy-data messages get past User Interface Privilege Isolation when this process runs
        /// elevated.
        /// </summary>
        private UInt32 WM_DROPFILES = 0x233;
        private UInt32 WM_COPYDATA = 0x4A;
        private UInt32 MSGFLT_ADD = 1;


        /// <summary>
        /// Written only by parseApp; the reader worker and the shortcut completion handler each
        /// read it later, so both see the value from the most recent parseApp call.
        /// </summary>
        private string type = "1"; //1 is ios  2 is android 

        /// <summary>
        /// Filled by the reader worker, then given the shortcut and publish settings from the
        /// server response before going to the info window.
        /// </summary>
        private ApkInfo info;
        private IpaInfo ipaInfo;

        /// <summary>
        /// The shortcut request and the login check each write their own field, which their
        /// completion handler reads after the worker finishes.
        /// </summary>
        private string result;
        private string loginResult;

        public MainWindow()
        {
            InitializeComponent();
        }
        //设置登陆状态
        private void setLoginStatus()
        {
            // The logged-in branch enables dropping, shows the user panel and name and refreshes
            // the app list. The other branch disables dropping, shows the login form and clears
            // the list.
            if (UserModel.isLogged())
            {
                grid_upload.AllowDrop = true;
 
                spLogged.Visibility = Visibility.Visible;
                spNoLogin.Visibility = Visibility.Hidden;

                lblUsernme.Content = UserModel.GetCurentUser().userName;
                lblUsernme.Visibility = Visibility.Visible;
                btnLogout.Visibility = Visibility.Visible;
                btnAllUploaded.Visibility = Visibility.Visible;
                separator.Visibility = Visibility.Visible;

                myAppListControl.StartRequest();
                UserModel user = UserModel.GetCurentUser();
                // Re-sends the stored credentials. If the server rejects them,
                // worker_RunWorkerLoginCompleted reverts the UI that was just shown.
                validateLogin(user.userEmail, user.userPassword);
            }
            else
            {
                grid_upload.AllowDrop = false;

                loginForm.Visibility = Visibility.Visible;
                registerControl.Visibility = Visibility.Hidden;

                spLogged.Visibility = Visibility.Hidden;
                spNoLogin.Visibility = Visibility.Visible;
                lblUsernme.Visibility = Visibility.Hidden;
                btnLogout.Visibility = Visibility.Hidden;
                btnAllUploaded.Visibility = Visibility.Hidden;
                separator.Visibility = Visibility.Hidden;
                myAppListControl.appList.Clear();

            }
        }

        /// <summary>
        /// After the user is cleared, setLoginStatus takes its logged-out branch; the flyouts are
        /// then closed so none stays open over the login form.
        /// </summary>
        private void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            UserModel.ClearCurrentUser();
            setLoginStatus();

            if (FlayoutAllUploadApp.IsOpen) FlayoutAllUploadApp.IsOpen = false;
            if (FlayoutAbount.IsOpen) FlayoutAbount.IsOpen = false;
        }

        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            if (!FlayoutSetting.IsOpen)
                FlayoutSetting.IsOpen = true;
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            if (!FlayoutAbount.IsOpen)
                FlayoutAbount.IsOpen = true;
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            BrowserUtils.OpenInWebBrowser(PGYConstant.HELP);

        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            uploadFile();
        }

        private void uploadFile()
        {
            // Cleared first so a cancelled dialog leaves it empty and the method returns without
            // parsing.
            filePathUpload = string.Empty;
            OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "app|*.apk;*.ipa";
            if (dlg.ShowDialog() == true)
            {
                filePathUpload = dlg.FileName;
            }

            if (string.IsNullOrWhiteSpace(filePathUpload))
            {
                return;
            }

            parseApp(filePathUpload);
        }


        /// <summary>
        /// Only the first dropped file is considered. A non-file drag gets no effect. A matching
        /// file gets a link cursor and a gray highlight that DragLeave or a successful upload turns
        /// back to white.
        /// </summary>
        private void grid_upload_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) == true)
            {
                filePathUpload = ((System.Array)e.Data.GetData(DataFormats.FileDrop)).GetValue(0).ToString();
                if (!string.IsNullOrWhiteSpace(filePathUpload))
                {
                    if (filePathUpload.EndsWith(".apk") || filePathUpload.EndsWith("ipa"))
                    {
                        e.Effects = DragDropEffects.Link;
                        grid_upload.Background = Brushes.LightGray;
                    }
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void grid_upload_Drop(object sender, DragEventArgs e)
        {
            Array fileName = ((Array)e.Data.GetData(DataFormats.FileDrop));

            // Takes only the first file; parseApp then dispatches only on the exact endings ".apk"
            // and ".ipa".
            filePathUpload = fileName.GetValue(0).ToString();

            if (!string.IsNullOrWhiteSpace(filePathUpload))
            {
                if (filePathUpload.EndsWith(".apk") == true || filePathUpload.EndsWith("ipa") == true)
                {
                    parseApp(filePathUpload);
                }
            }

        }

        private void grid_upload_DragOver(object sender, DragEventArgs e)
        {

        }

        private void grid_upload_DragLeave(object sender, DragEventArgs e)
        {
            // Undoes what DragEnter set, so a cancelled drag leaves no path or highlight behind.
            filePathUpload = string.Empty;
            grid_upload.Background = Brushes.White;
        }


        private void parseApk(string path)
        {
            BeginProcessing();
        }

        private void parseIpa(string path)
        {
            BeginProcessing();
        }

        /// <summary>
        /// The endings are matched case-sensitively: "game.ipa" sets type "1" and goes to parseIpa,
        /// while "GAME.IPA" matches neither check, so nothing happens and type keeps its old value.
        /// </summary>
        private void parseApp(string path)
        {
            if (path.EndsWith(".apk"))
            {
                type = "2";
                parseApk(path);
            }
            if (path.EndsWith(".ipa"))
            {
                type = "1";
                parseIpa(path);
            }
        }

        private async void BeginProcessing()
        {
            // Awaiting the non-cancelable progress dialog before starting the worker means
            // controller is assigned before any completion handler can call EndProcessing.
            this.controller = await this.ShowProgressAsync("", "正在解析，请稍后...", false, null);
            initBackgoundWorker();
        }

        private void initBackgoundWorker()
        {
            // Use backgroundWorker to avoid UI blocking
            BackgroundWorker worker = new BackgroundWorker();
            // Runs on a thread-pool thread; an exception thrown by either reader is caught by
            // BackgroundWorker and handed to the completion handler as e.Error.
            worker.DoWork += (s, ev) =>
            {
                if (type.Equals("1"))
                {
                    ipaInfo = ReadIpa.ReadIpaFromPath(filePathUpload);
                }
                else
                {
                    info = Iteedee.ApkReader.Run.ReadApk.ReadApkFromPath(filePathUpload);
                }
            };

            // Started from the UI thread, so the completion handler runs back on the UI thread and
            // may touch controls.
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// On success the progress dialog stays open. The bundle Identifier or the packageName
        /// goes, with the current user's key and the platform string "ios" or "android", to
        /// generateShortCut.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A package that cannot be read leaves no info to ask the service about.
            if (e.Error != null)
            {
                EndProcessing();
                MessageBoxEx.Show(this, "安装包解析失败，请确认文件是否正确");
                return;
            }
            if (type.Equals("1"))
            {
                generateShortCut(UserModel.GetCurentUser().userKey, "ios", ipaInfo.Identifier);
            }
            else
            {
                generateShortCut(UserModel.GetCurentUser().userKey, "android", info.packageName);
            }
        }

        private void ReceiveValues(object sender, EventArgs e)
        {
            // Handler for the finished events of the login and register controls, which re-applies
            // the UI for the new login state.
            setLoginStatus();
        }

        private void btnAllUploaded_Click(object sender, RoutedEventArgs e)
        {
            if (!FlayoutAllUploadApp.IsOpen)
            {
                FlayoutAllUploadApp.IsOpen = true;
            }
        }



        /// <summary>
        /// The type parameter hides the field: the request body uses "ios" or "android", while the
        /// completion handler still reads the field's "1" or "2".
        /// </summary>
        private void generateShortCut(string ukey, string type, string packageName)
        {
            BackgroundWorker worker = new BackgroundWorker();
            string url = PGYConstant.UPLOADPREPARE;
            string paraUrlCoded = "uKey={0}&type={1}&packageName={2}&_api_key={3}";
            // Example: key K, type "android", package com.example.app gives
            // "uKey=K&type=android&packageName=com.example.app&_api_key=" followed by the API key.
            paraUrlCoded = string.Format(paraUrlCoded, ukey, type, packageName, PGYConstant.API_KEY);
            worker.DoWork += (s, ev) =>
            {

                result = PGYHttpRequest.ProcessRequest(url, paraUrlCoded);
            };

            worker.RunWorkerCompleted += worker_RunWorkerShortcutCompleted;
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        private void worker_RunWorkerShortcutCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An empty response or a code other than "0" only closes the progress dialog, with no
            // message shown.
            if (!string.IsNullOrWhiteSpace(result))
            {
                JObject jo = JObject.Parse(result);
                if ("0".Equals(jo["code"].ToString()))
                {
                    if (type.Equals("1"))
                    {

                        IPAInfoWindow iosInfoWindow = new IPAInfoWindow(this);

                        ipaInfo.Shortcut = jo["data"]["shortcutUrl"].ToString();
                        // A text search over the whole serialized data object, so parentApp fields
                        // are copied only when that text appears somewhere in the response data.
                        if (jo["data"].ToString().Contains("parentApp"))
                        {
                            ipaInfo.Publish_to_public = jo["data"]["parentApp"]["a_is_publish_to_public"].ToString();
                            ipaInfo.Publish_range = jo["data"]["parentApp"]["a_publish_range"].ToString();
                            ipaInfo.InstallPassword = jo["data"]["parentApp"]["a_password"].ToString();

                        }

                        // The progress dialog is closed before ShowDialog, which blocks until the
                        // info window closes; the path and highlight are reset only after that.
                        EndProcessing();

                        iosInfoWindow.ipaInfo = ipaInfo;
                        iosInfoWindow.UploadFilePath = filePathUpload;
                        iosInfoWindow.ShowDialog();
                    }
                    else
                    {
                        info.Shortcut = jo["data"]["shortcutUrl"].ToString();
                        if (jo["data"].ToString().Contains("parentApp"))
                        {
                            // The Android branch copies the description instead of the publish
                            // range taken for iOS.
                            info.Publish_to_public = jo["data"]["parentApp"]["a_is_publish_to_public"].ToString();
                            info.InstallPassword = jo["data"]["parentApp"]["a_password"].ToString();
                            info.Description = jo["data"]["parentApp"]["a_description"].ToString();
                        }

                        EndProcessing();

                        APKInfoWindow apkInfoWindow = new APKInfoWindow(this);
                        apkInfoWindow.UploadFilePath = filePathUpload;
                        apkInfoWindow.apkInfo = info;
                        apkInfoWindow.ShowDialog();
                    }

                    filePathUpload = string.Empty;
                    grid_upload.Background = Brushes.White;
                }
                else
                {
                    EndProcessing();
                }
            }
            else
            {
                EndProcessing();
            }
        }

        private async void EndProcessing()
        {
            // Closes the progress dialog without the caller waiting for it to finish closing.
            await this.controller.CloseAsync();
        }

        private void validateLogin(string email, string password)
        {
            BackgroundWorker worker = new BackgroundWorker();
            string url = PGYConstant.LOGIN;
            string paraUrlCoded = "email={0}&password={1}&_api_key={2}";
            // Email and password are escaped so characters such as & or = cannot split the body: a
            // password "a&b" is sent as "a%26b".
            paraUrlCoded = string.Format(paraUrlCoded, Uri.EscapeDataString(email), Uri.EscapeDataString(password), PGYConstant.API_KEY);
            worker.DoWork += (s, ev) =>
            {

                loginResult = PGYHttpRequest.ProcessRequest(url, paraUrlCoded);
            };

            worker.RunWorkerCompleted += worker_RunWorkerLoginCompleted;
            worker.RunWorkerAsync();
        }

        private void worker_RunWorkerLoginCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A code of "0" keeps the logged-in UI, and an empty response changes nothing. Any
            // other code applies the same hiding as the logged-out branch of setLoginStatus, but
            // the stored user is left in place, unlike logout.
            if (!string.IsNullOrWhiteSpace(loginResult))
            {
                JObject jo = JObject.Parse(loginResult);
                if ("0".Equals(jo["code"].ToString()))
                {

                }
                else
                {
                    grid_upload.AllowDrop = false;

                    loginForm.Visibility = Visibility.Visible;
                    registerControl.Visibility = Visibility.Hidden;

                    spLogged.Visibility = Visibility.Hidden;
                    spNoLogin.Visibility = Visibility.Visible;

                    lblUsernme.Visibility = Visibility.Hidden;
                    btnLogout.Visibility = Visibility.Hidden;
                    btnAllUploaded.Visibility = Visibility.Hidden;
                    separator.Visibility = Visibility.Hidden;

                    myAppListControl.appList.Clear();
                }
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists only from this point on, so the hook cannot be attached
            // earlier, for instance in the constructor.
            HwndSource hWndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hWndSource != null)
            {
                hWndSource.AddHook(WndProc);
            }
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            setLoginStatus();

            // Subscribed after the first setLoginStatus, so a login finished from either form
            // re-runs it through ReceiveValues.
            loginForm.LoginFinishedEvent += new Controls.LoginForm.LoginFinishedHandler(ReceiveValues);
            registerControl.LoginFinishedEvent += new Controls.RegisterControl.LoginFinishedHandler(ReceiveValues);

            // Deletes leftover icon images whose names contain any of three prefixes. A name with
            // two prefixes is deleted twice, which does not throw, because File.Delete ignores a
            // missing file.
            string[] filenames = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + PGYConstant.PYTHONS);

            int files = filenames.Length;
            for (int i = 0; i < files; i++)
            {

                if (filenames[i].Contains(PGYConstant.IOSFIXEDPICPRE))
                {
                    File.Delete(filenames[i]);
                }

                if (filenames[i].Contains(PGYConstant.IOSORIGINPICPRE))
                {
                    File.Delete(filenames[i]);
                }

                if (filenames[i].Contains(PGYConstant.ANDROIDICONPICPRE))
                {
                    File.Delete(filenames[i]);
                }

            }



            // The drag hint image is hidden when OSUtils.IsWin8 returns true and shown otherwise.
            if (OSUtils.IsWin8())
            {
                imgDrag.Visibility = Visibility.Hidden;
            }
            else
            {
                imgDrag.Visibility = Visibility.Visible;
            }

            WindowHelper.CenterChild(this);

            ApplicationUsageUtils.Log();

            ServerConfigUtils configUtils = new ServerConfigUtils();
            configUtils.GetConfigFromApi();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Runs for every message the window receives and registers the same three message
            // numbers each time. It returns zero and leaves handled false, so WPF still handles
            // every message as usual.
            ChangeWindowMessageFilter(WM_DROPFILES, MSGFLT_ADD);
            ChangeWindowMessageFilter(WM_COPYDATA, MSGFLT_ADD);
            ChangeWindowMessageFilter(0x49, MSGFLT_ADD);
            return IntPtr.Zero;
        }

        private void MetroWindow_Activated(object sender, EventArgs e)
        {
            // Refreshes the app list once per pending upload and clears the flag, so later
            // activations do not repeat the request.
            if (UserModel.isLogged() && AppSingleton.hasNewUpload)
            {
                myAppListControl.StartRequest();
                AppSingleton.hasNewUpload = false;
            }
        }

    }
}
