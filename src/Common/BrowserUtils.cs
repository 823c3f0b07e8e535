using System.Diagnostics;
using Microsoft.Win32;

namespace Melrivik.Common
{
    public class BrowserUtils
    {
        /// <summary>
        /// Opens url in the default browser.
        /// </summary>
        public static void OpenInWebBrowser(string url)
        {
            Process.Start(url);
        }

        /// <summary>
        /// The default browser's program, read from the registry: the user's choice for http, else
        /// the machine's http handler; empty when there is none.
        /// </summary>
        public static string GetDefaultWebBrowserFilePath()
        {
            string progId = "http";
            using (RegistryKey choice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (choice != null && choice.GetValue("ProgId") != null)
                {
                    progId = choice.GetValue("ProgId").ToString();
                }
            }
            using (RegistryKey command = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
            {
                string line = command == null ? null : command.GetValue("") as string;
                if (string.IsNullOrEmpty(line))
                {
                    return string.Empty;
                }
                // The command reads like "C:\...\browser.exe" -- "%1": the program is the quoted
                // part, or the first word when nothing is quoted.
                line = line.Trim();
                return line.StartsWith("\"") ? line.Substring(1, line.IndexOf('"', 1) - 1) : line.Split(' ')[0];
            }
        }
    }
}
