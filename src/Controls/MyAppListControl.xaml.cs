/*
 * Loads the signed-in user's published apps into a list view and tracks which one is selected. The
 * constructor starts the request at once when a user is logged in, and StartRequest can be called
 * again to reload. A BackgroundWorker posts the user key, API key and page 1, and stores the reply
 * text in a field. The completion handler turns each JSON item into an AppModel with display-ready
 * version, size, type and icon fields. The same appList collection is reused, and the details
 * panel is shown only while it holds items.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using Melrivik.Common;
using Melrivik.Constants;
using Melrivik.Models;

namespace Melrivik.Controls
{
    /// <summary>
    /// MyAppListControl.xaml 的交互逻辑
    /// </summary>
    public partial class MyAppListControl : UserControl
    {
        private String result = String.Empty;
        /// <summary>
        /// Shared with callers; it is cleared and refilled only when a reply reports code "0", so a
        /// failed reload keeps the previous entries.
        /// </summary>
        public ObservableCollection<AppModel> appList = new ObservableCollection<AppModel>();
        /// <summary>
        /// Holds the selected app; it is replaced when a row is selected, and a deselection with
        /// nothing added leaves the last choice in place.
        /// </summary>
        public AppModel appModel = new AppModel();

        public MyAppListControl()
        {
            InitializeComponent();
                if(UserModel.isLogged()){
                     StartRequest();
                           }
        }
        private void ItemListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (appList.Count > 0 && e.AddedItems.Count > 0)
            {
                appModel = (AppModel)e.AddedItems[0];

            }

        }
        public void StartRequest()
        {
            initBackgoundWorker();
        }
        private void initBackgoundWorker()
        {
            BackgroundWorker worker = new BackgroundWorker();
            String url = PGYConstant.LISTMYPUBLISHED;

            var paraUrlCoded = "uKey={0}&_api_key={1}&page={2}";
            // Only the first page is requested; the page value is fixed at "1".
            paraUrlCoded = string.Format(paraUrlCoded, UserModel.GetCurentUser().userKey, PGYConstant.API_KEY, "1");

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
            if (!String.IsNullOrWhiteSpace(this.result))
            {
                JObject obj = JObject.Parse(this.result);
                if ("0".Equals(obj["code"].ToString()))
                {
                    appList.Clear();
                    JObject data = JObject.Parse(obj["data"].ToString());
                    JArray list = JArray.Parse(data["list"].ToString());
                    for (int i = 0; i < list.Count; i++)
                    {
                        JObject appItemObj = (JObject)list.ElementAt(i);
                        // A new local per item; the public appModel field is set only through
                        // selection.
                        AppModel appModel = new AppModel();
                        appModel.AppKey = appItemObj["appKey"].ToString();
                        appModel.AppName = appItemObj["appName"].ToString();
                        appModel.AppVersionNo = appItemObj["appVersionNo"].ToString();
                        appModel.AppBuildVersion = appItemObj["appBuildVersion"].ToString();
                        appModel.AppVersion = appItemObj["appVersion"].ToString();
                        // Shows the build in full-width brackets, e.g. version 2.1 and build 15
                        // give "2.1（build 15）".
                        appModel.AppVersion = appModel.AppVersion + "（build " + appModel.AppBuildVersion + "）";
                        appModel.AppCreated = appItemObj["appCreated"].ToString();
                        appModel.AppFileSize = appItemObj["appFileSize"].ToString();
                        // The raw value is a byte count: below 1048576 it is shown in K, otherwise
                        // in M, rounded to two places, e.g. 1536 gives 1.5K and 3145728 gives 3M.
                        if (int.Parse(appModel.AppFileSize) < 1024 * 1024)
                        {
                            appModel.AppFileSize = (Math.Round(int.Parse(appModel.AppFileSize) / 1024.0, 2)+"K");
                        }
                        else
                        {   
                            appModel.AppFileSize = (Math.Round(int.Parse(appModel.AppFileSize) / 1024.0 / 1024.0, 2) + "M");
                        }

                        // Type "1" is labelled iOS with an identifier caption; any other value is
                        // treated as Android with a package-name caption.
                        if ("1".Equals(appItemObj["appType"].ToString()))
                        {
                            appModel.AppTypeFlag = "identifier：";
                            appModel.AppType = "IOS";
                        }
                        else
                        {
                            appModel.AppTypeFlag = "包名："; 
                            appModel.AppType = "Android";
                        }

                        appModel.AppIdentifier = appItemObj["appIdentifier"].ToString();
                        appModel.AppIcon = string.Format(PGYConstant.APPICON, appItemObj["appIcon"].ToString());

                        appList.Add(appModel);
                    }
                    appListView.ItemsSource = appList;
     
                    // Selecting the first row raises SelectionChanged, which sets appModel to that
                    // item.
                    appListView.SelectedIndex = 0;
           
                  
                }
            }
            // Runs even when the reply was empty or not code "0", so the panel reflects whatever
            // appList still holds.
            if (appList.Count == 0)
            {
                spAppInfo.Visibility = Visibility.Hidden;
            }else{
                spAppInfo.Visibility = Visibility.Visible;
            }
        }



    }
}
