using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace GPQuabenia.RevitSelector
{
    public static class TelemetryQueue
    {
        /// <summary>
        /// Reads an installer receipt as the lifecycle event it stands for. An install receipt has
        /// no event_type and keeps its time in installed_at; an uninstall receipt names its type and
        /// keeps its time in uninstalled_at. The receipt's own fields are kept as they are.
        /// </summary>
        public static Dictionary<string, object> ReadLifecycleReceipt(string api, string receipt)
        {
            var lifecycle = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(receipt));
            object occurred;
            if (!lifecycle.ContainsKey("event_type")) lifecycle["event_type"] = "install_completed";
            if (!lifecycle.ContainsKey("api_url")) lifecycle["api_url"] = api;
            lifecycle["occurred_at"] = lifecycle.TryGetValue("uninstalled_at", out occurred) || lifecycle.TryGetValue("installed_at", out occurred) ? occurred : null;
            return lifecycle;
        }

        /// <summary>
        /// Sends the receipt's lifecycle event to the API and returns true only when the API
        /// accepted it; a refusal or an unreachable API gives false, so the receipt stays on disk.
        /// </summary>
        public static bool ReportInstallation(string api, string receipt)
        {
            var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(ReadLifecycleReceipt(api, receipt)));
            var request = (HttpWebRequest)WebRequest.Create(api.TrimEnd('/') + "/lifecycle-events");
            request.Method = "POST";
            request.ContentType = "application/json";
            try
            {
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return (int)response.StatusCode / 100 == 2;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
