/*
 * Top-level settings for the engine, XML-serialized with a list of per-space
 * UserSpaceEngineSettings. Initialize must be called after loading: it sets the key and rebuilds
 * each child's Parent back-reference.
 */
using System.Collections.Generic;
using Selriza.IO.UserSpace.Model;
using Volante;
using System.Xml.Serialization;

namespace Selriza.IO.UserSpace.Model
{
    public class EngineSettings
    {
        public const string ProviderGUID = "713CC6CE-B3E2-4fd9-838D-E28F558F6866";

        /// <summary>
        /// Excluded from XML, so the key is only present after Initialize.
        /// </summary>
        [XmlIgnore]
        internal string Key { get; set; }
        public void Initialize(string key)
        {

            Key = key;
            // A document without a Settings element leaves the list null, so it is created empty
            // here.
            if (Settings == null)
                Settings = new List<UserSpaceEngineSettings>();
            foreach (UserSpaceEngineSettings setting in Settings)
            {
               
                setting.Parent = this;
            }
        }
        public ulong SetFileSystemCacheSizeMin
        {
            get;
            set;

        }
        public ulong SetFileSystemCacheSizeMax
        {
            get;
            set;
        }
        public List<UserSpaceEngineSettings> Settings {get;set;}
        public byte BaseNodeId { get; set; }
        public string APIMountPoint { get; set; }
    }
}
