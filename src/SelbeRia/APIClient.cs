using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    /// <summary>
    /// What a server call gave back.
    /// </summary>
    public class ApiResult
    {
        /// <summary>
        /// True for a 2xx answer.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The body of a successful answer, else null.
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// The body of any answer or, where no answer came, the error message.
        /// </summary>
        public string Raw { get; set; }
    }

    /// <summary>
    /// Posts JSON commands to one server address. Where no answer comes at all, it moves on to the
    /// next data collection server and tries that once.
    /// </summary>
    public class APIClient
    {
        private readonly string _url;

        public APIClient(string url)
        {
            _url = url;
        }

        /// <summary>
        /// Never throws: every failure is reported in the result.
        /// </summary>
        public ApiResult Call(JObject command)
        {
            string body = command.ToString(Formatting.None);
            ApiResult result = Post(_url, body, out bool answered);
            if (answered)
            {
                return result;
            }

            if (DataCollectionServers.LastServerChangedTime == null ||
                DataCollectionServers.LastServerChangedTime.Value.AddMinutes(DataCollectionServers.ServerCheckIntervalMinutes) < DateTime.Now)
            {
                DataCollectionServers.ChangeCurrentServer();
            }

            string server = DataCollectionServers.CurrentServer;
            if (!string.IsNullOrEmpty(server) && server != _url)
            {
                result = Post(server, body, out answered);
            }
            return result;
        }

        private static ApiResult Post(string url, string body, out bool answered)
        {
            ApiResult result = new ApiResult();
            answered = false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    answered = true;
                    result.Raw = ReadBody(response);
                    result.Success = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
                    result.Result = result.Success ? result.Raw : null;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                answered = true;
                using (WebResponse response = ex.Response)
                {
                    result.Raw = ReadBody(response);
                }
            }
            catch (Exception ex)
            {
                result.Raw = ex.Message;
            }
            return result;
        }

        private static string ReadBody(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static string DownloadString(string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return client.DownloadString(url);
            }
        }

        public static byte[] DownloadBytes(string url)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(url);
            }
        }

        /// <summary>
        /// Retrieve a collector's configuration from the APIRoot web service by its command; null
        /// when there is none
        /// </summary>
        public static JArray GetConfiguration(string command, string guid)
        {
            ApiResult res = new APIClient(SettingsProvider.GetInstance().GetSetting("APIRoot")).Call(new JObject()
            {
                { "Command", command },
                { "GUID", guid },
                { "deviceName", Environment.MachineName }
            });

            try
            {
                // A failed call, an empty reply or a reply that is not a JSON array all count as none.
                return res.Success && !string.IsNullOrWhiteSpace(res.Result) ? JArray.Parse(res.Result) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
