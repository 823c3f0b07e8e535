using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melrivik.Common
{
    /// <summary>
    /// The HTTP calls to the distribution service. Both return the reply's text, or an empty string
    /// when the call fails or the reply is not a JSON object, which every caller tests for.
    /// </summary>
    public class PGYHttpRequest
    {
        /// <summary>
        /// POSTs formBody, already in application/x-www-form-urlencoded form, to url.
        /// </summary>
        public static string ProcessRequest(string url, string formBody)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes(formBody);
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                return ReadResponse(request);
            }
            catch (WebException)
            {
                return string.Empty;
            }
            catch (IOException)
            {
                // A connection lost while the body is written.
                return string.Empty;
            }
        }

        /// <summary>
        /// POSTs the fields in nv and the file as multipart/form-data, the file under paramName.
        /// While the file is sent, worker gets its percent through ReportProgress; the upload stops
        /// and an empty string comes back once worker.CancellationPending is set.
        /// </summary>
        public static string HttpUploadFile(string url, string file, string paramName, NameValueCollection nv, BackgroundWorker worker)
        {
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            StringBuilder head = new StringBuilder();
            foreach (string key in nv.Keys)
            {
                head.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, key, nv[key]);
            }
            head.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, paramName, Path.GetFileName(file));
            byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
            byte[] tailBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            HttpWebRequest request = null;
            try
            {
                using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    request.ContentLength = headBytes.Length + fileStream.Length + tailBytes.Length;
                    // Unbuffered, so that the progress follows what has really been sent.
                    request.AllowWriteStreamBuffering = false;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(headBytes, 0, headBytes.Length);
                        byte[] buffer = new byte[64 * 1024];
                        long sent = 0;
                        int read;
                        while ((read = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (worker.CancellationPending)
                            {
                                request.Abort();
                                return string.Empty;
                            }
                            stream.Write(buffer, 0, read);
                            sent += read;
                            worker.ReportProgress((int)(sent * 100 / fileStream.Length));
                        }
                        stream.Write(tailBytes, 0, tailBytes.Length);
                    }
                }
                return ReadResponse(request);
            }
            catch (WebException)
            {
                return string.Empty;
            }
            catch (IOException)
            {
                // Closing the request stream of an aborted upload fails here too.
                return string.Empty;
            }
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // Every reply of the service is a JSON object; anything else, such as an error page,
                // is a failed call.
                string reply = reader.ReadToEnd();
                try
                {
                    JObject.Parse(reply);
                    return reply;
                }
                catch (JsonReaderException)
                {
                    return string.Empty;
                }
            }
        }
    }
}
