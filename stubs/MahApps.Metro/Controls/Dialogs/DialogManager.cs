// Stand-in for MahApps.Metro's dialogs: plain WPF panels laid over the whole MetroWindow, which keep
// the window's content from input while they are shown.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }

    public class MetroDialogSettings
    {
        public MetroDialogSettings()
        {
            AffirmativeButtonText = "OK";
            NegativeButtonText = "Cancel";
        }

        public string AffirmativeButtonText { get; set; }
        public string NegativeButtonText { get; set; }
    }

    public static class DialogManager
    {
        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message, bool isCancelable = false, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            TextBlock text = new TextBlock { Text = message, Margin = new Thickness(0, 10, 0, 10) };
            ProgressBar bar = new ProgressBar { Height = 12, Maximum = 1.0, IsIndeterminate = true };
            Button cancel = new Button { Content = settings.NegativeButtonText, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(15, 3, 15, 3) };
            Grid overlay = ShowOverlay(window, title, text, bar, cancel);
            ProgressDialogController controller = new ProgressDialogController(window, overlay, text, bar, cancel);
            controller.SetCancelable(isCancelable);
            cancel.Click += (s, e) => controller.IsCanceled = true;
            return Task.FromResult(controller);
        }

        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message, MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            TaskCompletionSource<MessageDialogResult> pressed = new TaskCompletionSource<MessageDialogResult>();
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Grid overlay = ShowOverlay(window, title, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) }, buttons);
            AddButton(window, overlay, buttons, settings.AffirmativeButtonText, MessageDialogResult.Affirmative, pressed);
            if (style == MessageDialogStyle.AffirmativeAndNegative)
            {
                AddButton(window, overlay, buttons, settings.NegativeButtonText, MessageDialogResult.Negative, pressed);
            }
            return pressed.Task;
        }

        private static void AddButton(MetroWindow window, Grid overlay, StackPanel buttons, string text, MessageDialogResult result, TaskCompletionSource<MessageDialogResult> pressed)
        {
            Button button = new Button { Content = text, Margin = new Thickness(5, 0, 0, 0), Padding = new Thickness(15, 3, 15, 3) };
            button.Click += (s, e) =>
            {
                window.DialogContainer.Children.Remove(overlay);
                pressed.TrySetResult(result);
            };
            buttons.Children.Add(button);
        }

        /// <summary>
        /// A grey layer over the whole window with a white band across its middle holding the title
        /// and the given parts.
        /// </summary>
        private static Grid ShowOverlay(MetroWindow window, string title, params UIElement[] parts)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(40, 20, 40, 20) };
            panel.Children.Add(new TextBlock { Text = title, FontSize = 20 });
            foreach (UIElement part in parts)
            {
                panel.Children.Add(part);
            }
            Grid overlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)) };
            overlay.Children.Add(new Border { Background = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Child = panel });
            window.DialogContainer.Children.Add(overlay);
            return overlay;
        }
    }
}
