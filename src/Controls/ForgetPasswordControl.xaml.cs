/*
 * Drives a password-reset request form. Each edit of the email box is checked, and the send button
 * stays disabled until the text is non-blank and passes ValidateUtils.isEmail. Clicking send shows
 * a progress dialog on the hosting window and, once it is up, posts the encoded email and API key
 * on a BackgroundWorker. The reply text is kept in a field and read by the completion handler,
 * which closes the dialog and reports success, the server's message, or a generic failure. The
 * hosting window is captured on Loaded, so cancel and the dialogs rely on that event having run.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json.Linq;
using Melrivik.Common;
using Melrivik.Constants;

namespace Melrivik.Controls
{
    /// <summary>
    /// ForgetPasswordControl.xaml 的交互逻辑
    /// </summary>
    public partial class ForgetPasswordControl : UserControl
    {
        private String result = String.Empty;
        private Boolean isValidatePass;
        private MetroWindow parentWindow;
        private ProgressDialogController dlgLoading;

        public ForgetPasswordControl()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Swaps back to the login form; the cast assumes the host found on Loaded is a MainWindow.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)parentWindow).forgetPasswordControl.Visibility = Visibility.Collapsed;
            ((MainWindow)parentWindow).loginForm.Visibility = Visibility.Visible;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Captured here rather than in the constructor, since the control has no window until
            // it is in the visual tree.
            parentWindow = (MetroWindow)Window.GetWindow(this);
            btnSend.IsEnabled = false;
            btnSend.IsDefault = true;


        }
        private async void StartRequest()
        {
            // Awaiting the dialog before starting the worker ensures dlgLoading is set by the time
            // the completion handler closes it.
            dlgLoading = await DialogManager.ShowProgressAsync(this.parentWindow, "", "正在发送，请稍后...");
            initBackgoundWorker();
        }
        private void initBackgoundWorker()
        {
            BackgroundWorker worker = new BackgroundWorker();
            String url = PGYConstant.FORGETPASSWORD;

            var paraUrlCoded = "email={0}&_api_key={1}";
            paraUrlCoded = string.Format(paraUrlCoded, Uri.EscapeDataString(txtEmail.Text), PGYConstant.API_KEY);

            // Runs on a pool thread and only stores the raw reply; the UI is touched later in the
            // completion handler.
            worker.DoWork += (s, ev) =>
            {
                this.result = PGYHttpRequest.ProcessRequest(url, paraUrlCoded);
            };
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker raises this on the thread that started it, here the UI thread. A code of
            // "0" means success; any other code shows the server's message text.
            if (e.Error == null && !String.IsNullOrWhiteSpace(this.result))
            {
                JObject obj = JObject.Parse(this.result);
                if ("0".Equals(obj["code"].ToString()))
                {
                    dlgLoading.CloseAsync();
                    imgEamilErrorIcon.Visibility = Visibility.Visible;
                    imgEamilErrorIcon.Source = new BitmapImage(new Uri(@"pack://application:,,,/Resources/Images/success_icon.png"));
                    MessageBoxEx.Show(this.parentWindow, "邮件发送成功，请查收");
                }
                else
                {
                    dlgLoading.CloseAsync();
                    MessageBoxEx.Show(this.parentWindow, obj["message"].ToString());
                }

            }
            else
            {
                dlgLoading.CloseAsync();
                MessageBoxEx.Show(this.parentWindow, "请求失败，请稍后重试");
            }

        }

        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            imgEamilErrorIcon.Visibility = Visibility.Collapsed;
            spErrorMsg.Visibility = Visibility.Collapsed;
            if (String.IsNullOrWhiteSpace(txtEmail.Text))
            {
                imgEamilErrorIcon.Visibility = Visibility.Visible;
                lblError.Content = "邮箱不能为空";
                spErrorMsg.Visibility = Visibility.Visible;
                btnSend.IsEnabled = false;
                isValidatePass = false;
            }
            else if (!ValidateUtils.isEmail(txtEmail.Text))
            {
                imgEamilErrorIcon.Visibility = Visibility.Visible;
                lblError.Content = "邮箱格式不正确";
                spErrorMsg.Visibility = Visibility.Visible;
                isValidatePass = false;
                btnSend.IsEnabled = false;
            }
            else
            {
                isValidatePass = true;
                btnSend.IsEnabled = true;
            }

        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {

            StartRequest();
        }
    }
}
