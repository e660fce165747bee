/*
 * A license record whose capability properties are derived on each read from TypeName and the
 * Features list. The tier checks compare TypeName case-insensitively with "enterprise",
 * "corporate" and "professional", and any other name counts as free. ToPackage and ToSignature
 * join selected fields into '|'-separated strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class License : StorableObject
    {
        /// <summary>
        /// Expires starts at DateTime.MaxValue. Features and TypeName are not initialized, so every
        /// feature or tier property throws until both are set.
        /// </summary>
        public License() { this.Expires = DateTime.MaxValue; this.IsTrial = false; }
        public string TypeName { get; set; }
        public string InstanceName { get; set; }
        public string UserFullName { get; set; }
        public string UserCompany { get; set; }
        public string UserId { get; set; }
        public string Signature { get; set; }
        public string OS { get; set; }
        public string Email { get; set; }
        public string Serial { get; set; }
        public DateTime Expires { get; set; }
        public bool IsTrial { get; set; }
        public string Machine { get; set; }
        public string BoundFacility { get; set; }
        public string DataSignature { get; set; }
        public string CallingVersion { set; get; }
        public DateTime LastSuccessfulCheck { set; get; }
        public List<string> Features { get; set; }
        /// <summary>
        /// A free license gets 2 copy threads and every paying tier gets 15.
        /// </summary>
        public int MaxCopyThreads { get { return IsFreeLicense ? 2 : 15; } }
        public bool VMDiskSelection { get { return Features.Contains("DISK_SELECTION"); } }
        public bool OverlapOptimization { get { return Features.Contains("OVERLAP_OPTIMIZATION"); } }
        public bool IsDistributedCloud { get { return Features.Contains("ENTERPRISE_CLOUD"); } }
        public bool DisasterRecovery { get { return IsEnterprise || IsCorporate; } }
        public bool HasSecurity { get { return Features.Contains("SECURITY"); } }
        public bool CanCloud { get { return IsPayingLicense; } }

        /// <summary>
        /// Returns -1 without the CLOUD feature and 0 for CLOUD alone. With a quota feature it
        /// returns 500 or 5000; because "500GB_QUOTA" is checked first, a license listing both
        /// quota features gets 500.
        /// </summary>
        public int CloudQuota
        {
            get
            {
                if (!Features.Contains("CLOUD")) return -1;
                if (Features.Contains("500GB_QUOTA")) return 500;
                if (Features.Contains("5TB_QUOTA")) return 5000;
                return 0;
            }
        }
        /// <summary>
        /// TypeName "Corporate" makes IsCorporate, IsPayingLicense, IsHiEndLicense,
        /// DisasterRecovery and CanOffHostHyperV true and IsFreeLicense false. A name such as
        /// "trial" matches no tier, so only IsFreeLicense is true.
        /// </summary>
        public bool IsFreeLicense { get { return !IsEnterprise && !IsCorporate && !IsProfessional; } }
        public bool IsPayingLicense { get { return IsEnterprise || IsCorporate || IsProfessional; } }
        public bool IsHiEndLicense { get { return IsEnterprise || IsCorporate; } }
        public bool IsEnterprise { get { return TypeName.ToLower() == "enterprise"; } }
        public bool CanOffHostHyperV { get { return IsCorporate || IsEnterprise; } }
        public bool CanRestoreExchange { get { return IsProfessional || IsCorporate || IsEnterprise; } }
        public bool IsCorporate { get { return TypeName.ToLower() == "corporate"; } }
        public bool IsProfessional { get { return TypeName.ToLower() == "professional"; } }
        
        public string ToPackage()
        {
            return UserCompany + "|" + UserFullName;
        }

        /// <summary>
        /// Every '/' in CallingVersion becomes '|', so "1/2" yields "Inst|Mach|OS|1|2" before
        /// encoding. Encoding.ASCII turns non-ASCII characters into '?', and a null CallingVersion
        /// throws.
        /// </summary>
        public string ToSignature()
        {
            return Convert.ToBase64String(
                Encoding.ASCII.GetBytes(InstanceName + "|" + Machine + "|" + OS + "|" + CallingVersion.Replace("/","|")));
        }

        public bool IsOffline { get; set; }
    }
}
