/*
 * Provides the login panel. A button click checks that both fields are filled, awaits a progress
 * dialog, then posts the URL-encoded email, password and API key on a BackgroundWorker. The
 * completion handler parses the JSON reply: on code "0" it fills a UserModel, raises
 * LoginFinishedEvent and closes the dialog, and otherwise it closes the dialog and shows an error.
 * The register and forgot-password buttons switch which of the host MainWindow's three panels is
 * visible.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json.Linq;
using Melrivik.Common;
using Melrivik.Constants;
using Melrivik.Models;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Melrivik.Controls
{
	/// <summary>
	/// loginform.xaml 的交互逻辑
	/// </summary>
	public partial class LoginForm : UserControl
	{
		public class LoginFinishedEventArgs : EventArgs
		{
			public LoginFinishedEventArgs(string uName)
			{
				Name = uName;
			}

			public String Name { get; set; }
		}

		public delegate void LoginFinishedHandler(object sender, LoginFinishedEventArgs e);

		public event LoginFinishedHandler LoginFinishedEvent;
		/// <summary>
		/// The worker thread writes this in DoWork, and the UI thread reads it in
		/// RunWorkerCompleted.
		/// </summary>
		private string result = string.Empty;
		/// <summary>
		/// Set in UserControl_Loaded; the dialogs and panel switches need the control to be loaded
		/// first.
		/// </summary>
		private MetroWindow parentWindow;
		private ProgressDialogController dlgLoading;
		public LoginForm()
		{
			InitializeComponent();
		}

		private void btnLogin_Click(object sender, RoutedEventArgs e)
		{

			if (validate())
			{
				StartRequest();
			}
			else
			{
				MessageBoxEx.Show(parentWindow, "用户名或密码不能为空");
			}

		}

		/// <summary>
		/// Email rejects whitespace-only input, but password rejects only empty input, so a
		/// password of spaces passes.
		/// </summary>
		private bool validate()
		{
			if (string.IsNullOrWhiteSpace(txtEmail.Text))
			{
				return false;
			}
			if (String.IsNullOrEmpty(txtPassword.Password))
			{
				return false;
			}
			return true;
		}

		private async void StartRequest()
		{
			// The dialog is awaited before the worker starts, so dlgLoading is set before the
			// completion handler closes it.
			dlgLoading = await parentWindow.ShowProgressAsync("", "正在登录，请稍后...");
			initBackgoundWorker();
		}

		private void initBackgoundWorker()
		{
			BackgroundWorker worker = new BackgroundWorker();
			string url = PGYConstant.LOGIN;
			string paraUrlCoded = "email={0}&password={1}&_api_key={2}";
			// Escaping keeps '&' or '=' in user input from splitting fields, e.g. a password "a&b"
			// is sent as "a%26b".
			paraUrlCoded = string.Format(paraUrlCoded, Uri.EscapeDataString(txtEmail.Text), Uri.EscapeDataString(txtPassword.Password), PGYConstant.API_KEY);

			worker.DoWork += (object s, DoWorkEventArgs ev) =>
			{
				result = PGYHttpRequest.ProcessRequest(url, paraUrlCoded);
			};

			worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

			worker.RunWorkerAsync();
		}

		private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// An exception thrown by ProcessRequest arrives as e.Error; a blank reply is also
			// treated as failure.
			if (e.Error == null && !string.IsNullOrWhiteSpace(result))
			{
				JObject jobj = JObject.Parse(result);
				// Only code "0" means success; any other code shows the server's message field.
				if ("0".Equals(jobj["code"].ToString()))
				{

					UserModel user = new UserModel();
					user.userName = jobj["data"]["userName"].ToString();
					user.userEmail = jobj["data"]["userEmail"].ToString();
					user.userPassword = txtPassword.Password;
					user.userKey = jobj["data"]["userKey"].ToString();
					user.SetClientUsers(user);
					LoginFinishedEventArgs args = new LoginFinishedEventArgs(user.userName);
					LoginFinishedEvent(this, args);
					dlgLoading.CloseAsync();
				}
				else {
					dlgLoading.CloseAsync();
					MessageBoxEx.Show(parentWindow, jobj["message"].ToString());
				}
			}
			else
			{
				dlgLoading.CloseAsync();
				MessageBoxEx.Show(parentWindow, "请求失败，请稍后重试");
			}
		}

		private void btnReg_Click(object sender, RoutedEventArgs e)
		{

			// The cast assumes the host window is MainWindow; only the registration panel is left
			// visible.
			MainWindow window = (MainWindow)parentWindow;
			window.registerControl.Visibility = Visibility.Visible;
			window.loginForm.Visibility = Visibility.Hidden;
			window.forgetPasswordControl.Visibility = Visibility.Hidden;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			parentWindow = (MetroWindow)Window.GetWindow(this);
		}

		private void btnForgetPassword_Click(object sender, RoutedEventArgs e)
		{
			MainWindow window = (MainWindow)parentWindow;
			window.registerControl.Visibility = Visibility.Hidden;
			window.loginForm.Visibility = Visibility.Hidden;
			window.forgetPasswordControl.Visibility = Visibility.Visible;
		}
	}
}
