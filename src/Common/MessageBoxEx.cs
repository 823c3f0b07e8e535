using System.Windows;

namespace Melrivik.Common
{
    public class MessageBoxEx
    {
        /// <summary>
        /// A message box over owner.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string text)
        {
            return MessageBox.Show(owner, text);
        }
    }
}
