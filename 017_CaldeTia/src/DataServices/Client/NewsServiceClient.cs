/*
 * Downloads the latest updates from a fixed HTTP endpoint as text, strips the outer brackets and
 * all backslashes, parses the rest as one JSON object and maps each element of its Data array to a
 * GenericUpdate. Any exception is caught, and the list built so far is returned instead.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CaldeTia.DataServices.Client
{
    public class NewsServiceClient
    {
        public static List<CaldeTia.DataModel.External.GenericUpdate> GetNews()
        {
            // Definitions
            List<CaldeTia.DataModel.External.GenericUpdate> UpdateList = new List<DataModel.External.GenericUpdate>();

            try
            {
                System.Net.WebClient client = new System.Net.WebClient();
                client.Headers.Add("user-agent", " CaldeTia.DataServices (" + Environment.MachineName + " -- " + Environment.UserName + ")");

                String Result = client.DownloadString("http://news.example/Backoffice/external_data_access/updates/latest/any");

                // Check if this makes sense
                if(Result is String && Result.Length <= 5) {
                    return (UpdateList);    
                }

                // Remove the enclosing [ .... ] Brackets
                Result = Result.Substring(1, Result.Length - 2);

                // Remove the escape chars
                Result = Result.Replace(@"\", string.Empty);

                dynamic resultObject = JObject.Parse(Result);

                foreach (var item in resultObject.Data)
                {
                    CaldeTia.DataModel.External.GenericUpdate toAdd = new CaldeTia.DataModel.External.GenericUpdate();
                    toAdd.Title = (string)item.Title;
                    toAdd.Link = (string)item.Link;
                    toAdd.Key = (string)item.Key;
                    // A missing or unparsable Date throws here and ends the loop, but the items
                    // added before it are still returned by the catch.
                    toAdd.Date = (DateTime)item.Date;
                    UpdateList.Add(toAdd);
                }

                return (UpdateList);
            }
            catch (Exception)
            {
                return (UpdateList);
            }
        }
    }
}
