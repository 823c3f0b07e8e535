/*
 * Runs the registration form: each field's change handler checks its input, shows one shared error
 * line and sets a pass flag, and Validate turns those four flags plus the agreement checkbox into
 * the register button's enabled state. Clicking register shows a progress dialog, then a
 * BackgroundWorker posts the form to the register endpoint. The completion handler parses the JSON
 * reply and either saves the user and raises LoginFinishedEvent or shows the server or failure
 * message. The parent window is captured on Loaded and must exist before any click, since every
 * dialog and the cancel path go through it.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Melrivik.Common;
using Melrivik.Constants;
using Melrivik.Models;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;


namespace Melrivik.Controls
{
    /// <summary>
    /// RegisterControl.xaml 的交互逻辑
    /// </summary>
    public partial class RegisterControl : UserControl
    {

        /// <summary>
        /// Carries the registered user's name, read from the server reply, to LoginFinishedEvent
        /// subscribers.
        /// </summary>
        public class LoginFinishedEventArgs : EventArgs
        {
            public string Name { get; set; }
            public LoginFinishedEventArgs(string uName)
            {
                this.Name = uName;
            }
        }


        public delegate void LoginFinishedHandler(object sender, LoginFinishedEventArgs e);
        /// <summary>
        /// Raised from the completion handler only when the reply's code is "0".
        /// </summary>
        public event LoginFinishedHandler LoginFinishedEvent;


        /// <summary>
        /// Filled on the worker thread and read in the completion handler.
        /// </summary>
        private string result = string.Empty;
        /// <summary>
        /// The four flags start false, so the register button stays disabled until each field's
        /// handler has run at least once with valid input.
        /// </summary>
        private bool isEmailPassed = false;
        private bool isUserNamePassed = false;
        private bool isPasswordPassed = false;
        private bool isConfirmPassed = false;

        /// <summary>
        /// Assigned in UserControl_Loaded; the cancel handler casts it to MainWindow to swap the
        /// visible panels.
        /// </summary>
        private MetroWindow parentWindow;
        /// <summary>
        /// Opened in StartRequest and closed in every branch of the completion handler.
        /// </summary>
        private ProgressDialogController dlgLoading = null;

        public RegisterControl()
        {
            InitializeComponent();
            // The confirm box becomes usable only once the password handler accepts a password.
            txtConfirmPassword.IsEnabled = false;
            btnReg.IsEnabled = false;
        }

        private void btnReg_Click(object sender, RoutedEventArgs e)
        {
            StartRequest();
        }

        /// <summary>
        /// Field contents and pass flags are left as they are, so the form is still filled in if
        /// the user returns to it.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)parentWindow).registerControl.Visibility = System.Windows.Visibility.Hidden;
            ((MainWindow)parentWindow).loginForm.Visibility = System.Windows.Visibility.Visible;
            spErrorMsg.Visibility = System.Windows.Visibility.Hidden;
            imgEamilErrorIcon.Visibility = System.Windows.Visibility.Hidden;
            imgUserNameErrorIcon.Visibility = System.Windows.Visibility.Hidden;
            imgPasswrodErrorIcon.Visibility = System.Windows.Visibility.Hidden;
            imgConfirmPasswrodErrorIcon.Visibility = System.Windows.Visibility.Hidden;
        }

        private async void StartRequest()
        {
            // The dialog is awaited before the worker starts, so dlgLoading is already set when
            // the completion handler closes it.
            this.dlgLoading = await parentWindow.ShowProgressAsync("", "正在注册，请稍后...");
            initBackgoundWorker();
        }


        /// <summary>
        /// The controls are read and the form body is built here on the UI thread, because WPF
        /// controls may only be accessed from their own thread; the worker thread only makes the
        /// HTTP call.
        /// </summary>
        private void initBackgoundWorker()
        {
            BackgroundWorker worker = new BackgroundWorker();
            string url = PGYConstant.REGISTER;
            string paraUrlCoded = "email={0}&password={1}&name={2}&_api_key={3}";
            paraUrlCoded = string.Format(paraUrlCoded, Uri.EscapeDataString(txtEmail.Text), Uri.EscapeDataString(txtPassword.Password), Uri.EscapeDataString(txtUsername.Text), Constants.PGYConstant.API_KEY);
            worker.DoWork += (s, ev) =>
            {
                result = PGYHttpRequest.ProcessRequest(url, paraUrlCoded);
            };

            // When started from the UI thread, BackgroundWorker raises RunWorkerCompleted back on
            // that thread, so the handler can touch controls directly.
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // e.Error holds any exception thrown by the DoWork lambda; a blank reply is treated
            // the same as a failed request.
            if (e.Error == null && !string.IsNullOrWhiteSpace(result))
            { 
                JObject resultJson = JObject.Parse(result);
                if ("0".Equals(resultJson["code"].ToString()))
                {
                    UserModel user = new UserModel();
                    user.userName = resultJson["data"]["userName"].ToString();
                    user.userEmail = resultJson["data"]["userEmail"].ToString();
                    // The password is taken from the box rather than from the reply.
                    user.userPassword = txtPassword.Password;
                    user.userKey = resultJson["data"]["userKey"].ToString();
                    user.SetClientUsers(user);

                    LoginFinishedEventArgs args = new LoginFinishedEventArgs(user.userName);
                    LoginFinishedEvent(this, args);
                    dlgLoading.CloseAsync();
                }
                else
                {
                    dlgLoading.CloseAsync();
                    MessageBoxEx.Show(parentWindow, resultJson["message"].ToString());
                }

            }
            else
            {
                dlgLoading.CloseAsync();
                MessageBoxEx.Show(parentWindow, "请求失败，请稍后重试");
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            parentWindow = (MetroWindow)Window.GetWindow(this);
        }

        /// <summary>
        /// The field's icon and the shared error panel are hidden first and shown again only if
        /// this field fails, so the panel shows just the latest handler's message.
        /// </summary>
        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            imgEamilErrorIcon.Visibility = System.Windows.Visibility.Hidden;
            spErrorMsg.Visibility = System.Windows.Visibility.Hidden;
            if (String.IsNullOrWhiteSpace(txtEmail.Text))
            {
                imgEamilErrorIcon.Visibility = System.Windows.Visibility.Visible;
                lblError.Content = "邮箱不能为空";
                spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                isEmailPassed = false;
            }
            else if (!ValidateUtils.isEmail(txtEmail.Text))
            {
                imgEamilErrorIcon.Visibility = System.Windows.Visibility.Visible;
                lblError.Content = "邮箱格式不正确";
                spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                isEmailPassed = false;
            }
            else
            {
                isEmailPassed = true;
            }

            Validate();
        }


        private void txtUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            imgUserNameErrorIcon.Visibility = System.Windows.Visibility.Hidden;
            spErrorMsg.Visibility = System.Windows.Visibility.Hidden;
            if (String.IsNullOrWhiteSpace(txtUsername.Text))
            {
                imgUserNameErrorIcon.Visibility = System.Windows.Visibility.Visible;
                lblError.Content = "姓名不能为空";
                spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                isUserNamePassed = false;
            }
            else
            {
                isUserNamePassed = true;
            }

            Validate();
        }

        /// <summary>
        /// Editing the password disables the confirm box until the new password is accepted again.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            imgPasswrodErrorIcon.Visibility = System.Windows.Visibility.Hidden;
            spErrorMsg.Visibility = System.Windows.Visibility.Hidden;
            txtConfirmPassword.IsEnabled = false;


            if (String.IsNullOrWhiteSpace(txtPassword.Password))
            {
                imgPasswrodErrorIcon.Visibility = System.Windows.Visibility.Visible;
                lblError.Content = "密码不能为空";
                spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                isPasswordPassed = false;
            }
            else if (txtPassword.Password.Trim().Length < 6)
            {
                imgPasswrodErrorIcon.Visibility = System.Windows.Visibility.Visible;
                lblError.Content = "密码的长度至少为6位";
                spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                isPasswordPassed = false;
            }
            else
            {
                // A non-blank confirmation is checked again against the new password. For example,
                // if both were "abcdef" and the password becomes "abcdefg", isConfirmPassed turns
                // false and Validate disables the button. A blank confirmation leaves
                // isConfirmPassed unchanged.
                if (!String.IsNullOrWhiteSpace(txtConfirmPassword.Password))
                {
                    if (!txtConfirmPassword.Password.Equals(txtPassword.Password))
                    {
                        imgConfirmPasswrodErrorIcon.Visibility = System.Windows.Visibility.Visible;
                        lblError.Content = "两次输入的密码不一致";
                        spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                        isConfirmPassed = false;
                    }
                    else
                    {
                        imgConfirmPasswrodErrorIcon.Visibility = System.Windows.Visibility.Hidden;
                        lblError.Content = "";
                        spErrorMsg.Visibility = System.Windows.Visibility.Hidden;
                        isConfirmPassed = true;
                    }
                }

                isPasswordPassed = true;
                txtConfirmPassword.IsEnabled = true;
            }

            Validate();
        }

        private void txtConfirmPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            imgConfirmPasswrodErrorIcon.Visibility = System.Windows.Visibility.Hidden;
            spErrorMsg.Visibility = System.Windows.Visibility.Hidden;

            if (String.IsNullOrWhiteSpace(txtConfirmPassword.Password))
            {
                imgConfirmPasswrodErrorIcon.Visibility = System.Windows.Visibility.Visible;
                lblError.Content = "确认密码不能为空";
                spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                isConfirmPassed = false;
            }
            else if (!txtConfirmPassword.Password.Equals(txtPassword.Password))
            {
                imgConfirmPasswrodErrorIcon.Visibility = System.Windows.Visibility.Visible;
                lblError.Content = "两次输入的密码不一致";
                spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                isConfirmPassed = false;
            }
            else
            {
                isConfirmPassed = true;
            }

            Validate();
        }

        /// <summary>
        /// Recomputes the button state from all five conditions, so it overrides whatever an
        /// earlier handler set.
        /// </summary>
        private void Validate()
        {
            if (isEmailPassed && isUserNamePassed && isPasswordPassed && isConfirmPassed)
            {
                if (cbAgree.IsChecked == true)
                {
                    this.btnReg.IsEnabled = true;
                    return;
                }
            }

            this.btnReg.IsEnabled = false;
        }

        private void linkAgree_Click(object sender, RoutedEventArgs e)
        {
            BrowserUtils.OpenInWebBrowser(Constants.PGYConstant.TERMOFSERVICE);
        }

        /// <summary>
        /// The button state set here is replaced by Validate at the end, so checking the box while
        /// any field is still invalid leaves registration disabled.
        /// </summary>
        private void cbAgree_Click(object sender, RoutedEventArgs e)
        {
            // True when the box is unchecked.
            if (cbAgree.IsChecked == false)
            {
                spErrorMsg.Visibility = System.Windows.Visibility.Visible;
                lblError.Content = "你必须同意服务条款";
                btnReg.IsEnabled = false;
            }
            else 
            {
                spErrorMsg.Visibility = System.Windows.Visibility.Hidden;
                lblError.Content = "";
                btnReg.IsEnabled = true;
            }
            Validate();
        }
    }
}
