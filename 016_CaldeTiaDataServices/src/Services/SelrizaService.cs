/*
 * Calls a remote back office over HTTP to list a user's licenses, register a license, check an
 * instance name and report cloud usage. Every request goes through GetOject, which downloads the
 * reply, strips backslashes and surrounding quotes, returns short replies as a plain string,
 * parses longer ones as JSON, and turns any exception into an object with only a Message property.
 * Callers read the results as dynamic, so a missing property fails only at run time. GetUserPlans
 * clears LastMessage on each call and fills it when the server refuses the login.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaldeTia.DataModel;
using Selriza.Net.Analytics;
using Selriza.Portable.Extensions;
using Selriza.Windows.Security.Crypt;

namespace CaldeTia.DataServices.Services
{
    /// <summary>
    /// This class defines the selriza API
    /// </summary>
    public class SelrizaService
    { 
        public String BASE_URL
        {
            get { return @"http://backoffice.example/Backoffice/external_data_access/"; }
        }

        public String BASE_STATS_URL
        {
            get { return @"http://backoffice.example/Backoffice/stats/"; }
        }

        public String LastMessage { get; set; }

        /// <summary>
        /// Gets the user plans.
        /// </summary>
        /// <param name="email">The email.</param>
        /// <param name="password">The password.</param>
        /// <returns>A list of licenses</returns>
        public List<License> GetUserPlans(String email, String password)
        {
            LastMessage = String.Empty;
            var licenses = new List<License>();
            // The last path segment comes from StringEncryption.EncryptForURL with the email and
            // password, so the password itself is not placed in the URL by this code.
            var jo = GetOject(BASE_URL + "user/caldetia2/" + email + "/" + StringEncryption.EncryptForURL(email, password));

            // Any reply other than OK, including the error object from GetOject, is kept in
            // LastMessage, and the caller gets null rather than an empty list.
            if ((bool)(jo.Message != "OK"))
            {
                LastMessage = jo.Message;
                return null;
            }

            // The second request uses the user id from the login reply, and each entry in its Data
            // becomes one License.
            var licensesObject = GetOject(BASE_URL + "license/caldetia/" + jo.Data.Id);

            foreach (var license in licensesObject.Data)
            {
                var newLicense = new License();
                newLicense.TypeName = license.Type.Name.ToString();
                newLicense.Serial = license.Serial;
                // Name, company and user id come from the login reply, so every license in the
                // list carries the same user details.
                newLicense.UserFullName = (String)jo.Data.FullName;
                newLicense.UserCompany = (String)jo.Data.Company;
                newLicense.Signature = license.Signature;
                newLicense.Machine = license.Machine;
                newLicense.OS = license.OperatingSystem;
                newLicense.Email = email;
                newLicense.UserId = jo.Data.Id;
                newLicense.Features = new List<string>();
                // Feature names are the keys of the Features object, not its values.
                foreach (var feature in license.Type.Features)
                    newLicense.Features.Add(feature.Key.ToString());
                licenses.Add(newLicense);
            }

            return licenses;
        }
        /// <summary>
        /// Registers the specified license.
        /// </summary>
        /// <param name="license">The license.</param>
        public License Register(License license)
        {
            // With a debugger attached, no request is made and the license comes back unchanged.
            if (Debugger.IsAttached) return license;
           
            dynamic jobject = null;
            try
            {

                // A random number is appended, so every registration URL differs even for the same
                // license.
                jobject = GetOject(BASE_URL + "license/" + license.ToSignature() + "/" + license.UserId + "/" + license.Serial + "/" + new Random().Next(0, int.MaxValue));
            }
            catch
            {
                throw new Exception("LicenseRegister:Unable to register your license. Connection to license server cannot be done or timed out");
            }
            if (jobject.Message != null && jobject.Message != "OK")
                throw new Exception(jobject.Message.ToString());
            // A cancel date other than DateTime.MinValue means the plan was cancelled, and
            // registration stops with an error.
            if ((DateTime)jobject.Data.CancelDate != DateTime.MinValue) throw new Exception("LicenseRegister:You are currently using a cancelled plan. Please renew the plan.");

            if (jobject.Message != "OK")
                throw new Exception("LicenseRegister:" + jobject.Message);

            // A Cloud entry binds the license to that cloud URL; without one, BoundFacility is
            // left as it was.
            if (jobject.Data.Cloud != null)
            {
                license.BoundFacility = jobject.Data.Cloud.URL.ToString();
            }

            try
            {
                // The feature list is replaced, not merged, and any failure reading the type name
                // or features is rethrown with the LicenseRegister prefix.
                license.Features = new List<string>();
                license.TypeName = jobject.Data.TypeName;
                foreach (var key in jobject.Data.Type.Features)
                    license.Features.Add(key.Key.ToString());

            }
            catch (Exception ex)
            {
                throw new Exception("LicenseRegister:" + ex.Message);
            }
            return license;
        }

        /// <summary>
        /// Checks if an online instance exists with the given name.
        /// </summary>
        /// <param name="name">Name of the instance to check</param>
        /// <returns>True if it exists</returns>
        public bool InstanceNameCheck(string name)
        {
            var jobject = GetOject(BASE_URL + "naming/" + name);
            if ((bool)(jobject == null))
                return false;
            // Short replies come back as a plain string, so only the exact text OK yields true.
            if (((bool)(jobject.ToString() != "OK"))) return false;
            return true;
        }

        /// <summary>
        /// The cloud accounts informs the server
        /// </summary>
        /// <param name="originserial">The originserial.</param>
        /// <param name="serial">The serial.</param>
        /// <param name="usage">The usage MB.</param>
        public void AnnounceCloudUse(string originserial, string serial, float usage)
        {

            try
            {
                // The serials are joined by a pipe and the usage decimal comma becomes a dot, so
                // 12,5 under a comma culture is sent as 12.5. The reply is not read and any
                // failure is ignored.
                var jobject = GetOject(BASE_URL + originserial + "|" + serial + "/" + usage.ToString().Replace(",", "."));
            }
            catch { }
        }


        /// <summary>
        /// Gets the oject.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        private dynamic GetOject(String url)
        {

            try
            {
                var wc = new WebClient();
                wc.Headers.Add("user-agent", " CaldeTia.DataServices (" + Environment.MachineName + " -- " + Environment.UserName + ")");
                // Every backslash is removed from the body before any parsing, including escapes
                // inside string values.
                var sr = new WebClient().DownloadString(url).Replace("\\", String.Empty);
                // A quoted body such as "OK" loses its first and last characters and becomes OK.
                if (sr.StartsWith("\""))
                {
                    sr = sr.Substring(1);
                    sr = sr.Substring(0, sr.Length - 1);
                }

                // Bodies of five characters or fewer, such as OK, are returned as a string and not
                // parsed as JSON.
                if (sr != null && sr.Length <= 5)
                    return sr;


                var json = JObject.Parse(sr);

                return json;
            }
            catch (Exception ex)
            {
                // No exception leaves this method; callers see the error text in Message.
                return new { Message = ex.Message };
            }

        }

    }
}
