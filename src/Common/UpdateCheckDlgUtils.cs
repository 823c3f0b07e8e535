using System;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json.Linq;
using Melrivik.Constants;

namespace Melrivik.Common
{
    public class UpdateCheckDlgUtils
    {
        /// <summary>
        /// Compares release_no in Config.xml with the service's newest release and offers its
        /// download address when that one is newer, else says this is the newest version.
        /// </summary>
        public async void Check(MetroWindow window)
        {
            var xDoc = XDocument.Load(AppDomain.CurrentDomain.BaseDirectory + "Config.xml");
            var releaseNo = int.Parse(xDoc.Element("UpdateInfo").Element("release_no").Value);
            JObject release;
            try
            {
                release = await Task.Run(() => GetNewerRelease(releaseNo));
            }
            catch (WebException ex)
            {
                await window.ShowMessageAsync("检查更新", ex.Message);
                return;
            }
            if (release == null)
            {
                await window.ShowMessageAsync("检查更新", "当前已是最新版本");
                return;
            }
            var settings = new MetroDialogSettings()
            {
                AffirmativeButtonText = "下载",
                NegativeButtonText = "取消"
            };
            var result = await window.ShowMessageAsync("检查更新", string.Format("发现新版本：{0}，是否下载？", release["version"]), MessageDialogStyle.AffirmativeAndNegative, settings);
            if (result == MessageDialogResult.Affirmative)
            {
                BrowserUtils.OpenInWebBrowser(release["download_url"].ToString());
            }
        }

        /// <summary>
        /// The service's newest release (release_no, version, download_url) when its release_no is
        /// above releaseNo, else null; throws WebException when the service gives no answer.
        /// </summary>
        public JObject GetNewerRelease(int releaseNo)
        {
            string result = PGYHttpRequest.ProcessRequest(PGYConstant.UPDATE, "_api_key=" + PGYConstant.API_KEY);
            if (string.IsNullOrWhiteSpace(result))
            {
                throw new WebException("检查更新失败，请稍后再试");
            }
            JObject jo = JObject.Parse(result);
            if (!"0".Equals(jo["code"].ToString()))
            {
                throw new WebException(jo["message"].ToString());
            }
            JObject release = (JObject)jo["data"];
            return int.Parse(release["release_no"].ToString()) > releaseNo ? release : null;
        }
    }
}
