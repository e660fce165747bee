using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CaldeTia.Localization
{
    /// <summary>
    /// Text of the product by key, read from the English strings file (Strings.txt, one "KEY=Text"
    /// a line, embedded in this assembly). A key that has no text comes back as the key itself, so
    /// plain sentences can be passed as keys.
    /// </summary>
    public partial class LocalizationManager
    {
        private static readonly LocalizationManager _instance = new LocalizationManager();
        private Dictionary<string, string> _strings;

        public static LocalizationManager Instance
        {
            get { return _instance; }
        }

        public string this[string key]
        {
            get { return GetString(key); }
        }

        public void Initialize()
        {
            var strings = new Dictionary<string, string>();
            using (var reader = new StreamReader(typeof(LocalizationManager).Assembly.GetManifestResourceStream("CaldeTia.Localization.Strings.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var split = line.IndexOf('=');
                    if (split > 0 && !line.StartsWith("#"))
                        strings[line.Substring(0, split)] = line.Substring(split + 1).Replace("\\n", Environment.NewLine);
                }
            }
            _strings = strings;
        }

        /// <summary>
        /// The strings are shared by all assemblies of the product, whichever one starts them.
        /// </summary>
        public void Initialize(Assembly assembly)
        {
            Initialize();
        }

        public void ShutDown()
        {
            _strings = null;
        }

        public string GetString(string key)
        {
            if (_strings == null)
                Initialize();
            string text;
            return key != null && _strings.TryGetValue(key, out text) ? text : key;
        }

        public string GetStringFormat(string key, params object[] args)
        {
            var text = GetString(key);
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }
    }
}
