// Stand-in for MahApps.Metro's ProgressDialogController: drives the progress panel that
// DialogManager.ShowProgressAsync lays over the window.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public class ProgressDialogController
    {
        private readonly MetroWindow window;
        private readonly Grid overlay;
        private readonly TextBlock message;
        private readonly ProgressBar bar;
        private readonly Button cancel;

        internal ProgressDialogController(MetroWindow window, Grid overlay, TextBlock message, ProgressBar bar, Button cancel)
        {
            this.window = window;
            this.overlay = overlay;
            this.message = message;
            this.bar = bar;
            this.cancel = cancel;
        }

        /// <summary>
        /// Set when the user presses the cancel button.
        /// </summary>
        public bool IsCanceled { get; internal set; }

        /// <summary>
        /// Shows the share done, from 0 to 1.
        /// </summary>
        public void SetProgress(double value)
        {
            bar.IsIndeterminate = false;
            bar.Value = value;
        }

        public void SetMessage(string text)
        {
            message.Text = text;
        }

        public void SetCancelable(bool value)
        {
            cancel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public Task CloseAsync()
        {
            window.DialogContainer.Children.Remove(overlay);
            return Task.FromResult(true);
        }
    }
}
