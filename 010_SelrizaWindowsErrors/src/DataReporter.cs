/*
 * Serializes an AppData record to JSON, posts it to a fixed backoffice endpoint and reads the
 * reply. A WebException is caught here, and the body of any error reply is read, so a rejected
 * post does not reach the caller.
 */
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace Selriza.Windows.Errors
{
    public static class DataReporter
    {
        public static void Report(AppData data)
        {
            try
            {
                string url = string.Empty;
                url = "http://www.errors-portal.example/backoffice";
                var webrequest = (HttpWebRequest)WebRequest.Create(url+"/external_data_access/appdata/datadumper");
                webrequest.ContentType = "text/json";
                webrequest.Method = "POST";
                // A process-wide setting: the body is sent without waiting for a 100-Continue
                // reply, and later requests inherit it.
                ServicePointManager.Expect100Continue = false;
                using (var writer = new StreamWriter(webrequest.GetRequestStream()))
                {
                    writer.Write(JsonConvert.SerializeObject(data));
                    writer.Flush();
                    writer.Close();
                }
                var webresponse = (HttpWebResponse)webrequest.GetResponse();
                string content = string.Empty;
                using (var response = new StreamReader( webresponse.GetResponseStream()))
                {
                    content = response.ReadToEnd();
                }
            }
            catch (WebException wex_)
            {
                if (wex_.Response != null)
                {
                    string x = new StreamReader(((HttpWebResponse)wex_.Response).GetResponseStream()).ReadToEnd();
                }
            }
        }
    }
}
