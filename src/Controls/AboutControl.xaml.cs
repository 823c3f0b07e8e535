/*
 * Shows an about panel: on load it fills a web link and a version label from a constant and from
 * Config.xml, opens the link in a browser when clicked, and starts an update check tied to its
 * hosting window.
 */
namespace Melrivik.Controls {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    
    
    /// <summary>
    /// AboutControl
    /// </summary>
    public partial class AboutControl : System.Windows.Controls.UserControl {

        public AboutControl() {
            this.InitializeComponent();
        }

        private void tbWebLink_Click(object sender, System.Windows.RoutedEventArgs e) {

            // Passes the whole constant, while the link shown on load omits its last character.
            Melrivik.Common.BrowserUtils.OpenInWebBrowser(Constants.PGYConstant.RES);
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            // Substring keeps all but the last character, so a 20-character constant yields its
            // first 19.
            tbWebLink.NavigateUri = new Uri(Constants.PGYConstant.RES.Substring(0, Constants.PGYConstant.RES.Length - 1));
            var run = new Run(Constants.PGYConstant.RES.Substring(0, Constants.PGYConstant.RES.Length - 1));
            tbWebLink.Inlines.Clear();
            tbWebLink.Inlines.Add(run);

            // Config.xml is read from the application's base directory on every load.
            var xDoc = System.Xml.Linq.XDocument.Load(AppDomain.CurrentDomain.BaseDirectory + "Config.xml");
            var updateInfoNode = xDoc.Element("UpdateInfo");
            var versionNo = int.Parse(updateInfoNode.Element("release_no").Value);

            var version = updateInfoNode.Element("version").Value;
            lblVersion.Content = string.Format("版本号：{0}", version);
        }

        private void btnCheck_Click(object sender, RoutedEventArgs e) {
            var updateCheck = new Melrivik.Common.UpdateCheckDlgUtils();
            // The hosting window must be a MetroWindow, otherwise this cast throws.
            updateCheck.Check((MahApps.Metro.Controls.MetroWindow)System.Windows.Window.GetWindow(this));
        }
    }
}
