using System.Windows;

namespace Melrivik.Common
{
    public class WindowHelper
    {
        /// <summary>
        /// Centres window on the screen's work area.
        /// </summary>
        public static void CenterChild(Window window)
        {
            Rect workArea = SystemParameters.WorkArea;
            window.Left = workArea.Left + (workArea.Width - window.ActualWidth) / 2;
            window.Top = workArea.Top + (workArea.Height - window.ActualHeight) / 2;
        }
    }
}
