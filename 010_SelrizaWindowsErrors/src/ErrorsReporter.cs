/*
 * Posts exception reports as JSON and falls back to a local log file when the HTTP exchange throws
 * a WebException. Every overload ends in Report(AppException), taking name, version and properties
 * from arguments or from the shared DefaultProperties list. That list is static, so entries added
 * at startup or by the debug check last for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;

namespace Selriza.Windows.Errors
{
    public class ErrorsReporter
    {
        /// <summary>
        /// Report(Exception) reads AppName and AppVersion from here, and Report(AppException) adds
        /// Debug itself.
        /// </summary>
        public static List<Property> DefaultProperties = new List<Property>();

        public static void Report(Exception ex)
        {
            string AppName, AppVersion;
            AppName = string.Empty;
            AppVersion = string.Empty;
            try
            {
                // If either name is missing, FirstOrDefault yields null and reading Value throws,
                // so both fall back to Unknown even when AppName was found.
                AppName = DefaultProperties.Where(x => x.Name == "AppName" ).FirstOrDefault().Value;
                AppVersion = DefaultProperties.Where(x => x.Name == "AppVersion").FirstOrDefault().Value;
            }
            catch
            {
                AppName = "Unknown";
                AppVersion = "Unknown";
            }
            Report(ex, AppName, AppVersion, DefaultProperties);
        }

        public static void Report(Exception ex,string appname, string appversion)
        {
            Report(ex, appname, appversion, DefaultProperties);
        }


        public static void Report(Exception ex, string appname, string appversion, List<Property> properties)
        {
            Report(new AppException(ex, appname, appversion, properties));
        }

        public static void Report(AppException exception)
        {
            WebException wex = null;
            try { 

               string url = string.Empty;
                    url = "http://www.errors-portal.example/backoffice";
                // This is added at most once per process; a report built from DefaultProperties
                // shares this list, so it carries the flag in this same post.
                if (Debugger.IsAttached)
                {
                    if (!DefaultProperties.Where(x => x.Name == "Debug").Any())
                        DefaultProperties.Add(new Property { Name = "Debug", Value = "TRUE" });
                }


               var webrequest = (HttpWebRequest)  WebRequest.Create(url+"/external_data_access/exceptions/errordumper");
                webrequest.ContentType = "text/json";
                webrequest.Method = "POST";
                ServicePointManager.Expect100Continue = false;
                using (var writer = new StreamWriter(webrequest.GetRequestStream()))
                {
                    writer.Write(JsonConvert.SerializeObject(exception));
                    writer.Flush();
                    writer.Close();
                }
                var webresponse = (HttpWebResponse)webrequest.GetResponse();
                string content = string.Empty;
                using (var response = new StreamReader(webresponse.GetResponseStream()))
                {
                    content = response.ReadToEnd();
                }
            }
            catch (WebException wex_)
            {
                wex = wex_;
            }
            if (wex != null)
            {
                try
                {
                    // The relative path resolves against the process's current directory, and each
                    // failed report is appended as one JSON document.
                    System.IO.File.AppendAllText(".\\Errors_Report.log", JsonConvert.SerializeObject(exception));
                }
                catch
                {
                    //assure that any error will not brake the code in crash time.
                }
            }
        }

    }
}
