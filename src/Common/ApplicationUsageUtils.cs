using System;
using System.ComponentModel;
using System.Reflection;
using Melrivik.Constants;

namespace Melrivik.Common
{
    public class ApplicationUsageUtils
    {
        /// <summary>
        /// Reports a start of the program, with its version and the system's, to the service in the
        /// background; nothing is read back.
        /// </summary>
        public static void Log()
        {
            BackgroundWorker worker = new BackgroundWorker();
            string paraUrlCoded = string.Format("_api_key={0}&version={1}&os={2}", PGYConstant.API_KEY,
                Assembly.GetExecutingAssembly().GetName().Version, Uri.EscapeDataString(Environment.OSVersion.ToString()));
            worker.DoWork += (s, ev) =>
            {
                PGYHttpRequest.ProcessRequest(PGYConstant.USAGE, paraUrlCoded);
            };
            worker.RunWorkerAsync();
        }
    }
}
