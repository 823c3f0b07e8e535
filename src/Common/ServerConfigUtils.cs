using System.ComponentModel;
using Newtonsoft.Json.Linq;
using Melrivik.Constants;

namespace Melrivik.Common
{
    public class ServerConfigUtils
    {
        /// <summary>
        /// Asks the service for its config in the background and keeps is_in_house in AppSingleton;
        /// a failed call leaves it as it was.
        /// </summary>
        public void GetConfigFromApi()
        {
            BackgroundWorker worker = new BackgroundWorker();
            string paraUrlCoded = string.Format("_api_key={0}", PGYConstant.API_KEY);
            worker.DoWork += (s, ev) =>
            {
                string result = PGYHttpRequest.ProcessRequest(PGYConstant.CONFIG, paraUrlCoded);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    JObject jo = JObject.Parse(result);
                    if ("0".Equals(jo["code"].ToString()))
                    {
                        AppSingleton.is_in_house = jo["data"]["is_in_house"].ToString();
                    }
                }
            };
            worker.RunWorkerAsync();
        }
    }
}
