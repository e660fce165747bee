using System;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// O Lokalitieten der Vermittungsstelle
    /// </summary>
    public class NetworkShare : StorableObject
    {

        #region Public Properties

        /// <summary>
        /// The share's file system type, kept next to the path and drive letter it describes.
        /// </summary>
        public FileSystemType FileSystem { get; set; }

        /// <summary>
        /// Der Standort wo die Dokumente hingelegt werden.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Browseable Url für dieses Objekt.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Der Laufwerksbuchstabe, unter dem das Laufwerk eingebunden wird (nur für Netzwerklaufwerke)
        /// </summary>
        public string Letter { get; set; }

        /// <summary>
        /// Benutzer für die Anmeldung am Netzwerklaufwerk
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Passwort für die Anmeldung am Netzwerklaufwerk
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// signatur of the backup
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// the drive letter in the form X:\
        /// </summary>
        public string GetDriveLetter()
        {
            // A bare letter such as "E" becomes "E:\". Any value that already contains a colon,
            // e.g. "E:" or "E:\", is returned unchanged. Letter must not be null.
            if (Letter.IndexOf(":") == -1)
                return Letter + @":\";

            return Letter;
            
        }

        /// <summary>
        /// Shows the share by its Path, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Path;
        }

        public ShareStatus Status { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Uppercases the argument and appends ":\" when it has no colon, then compares ordinally
        /// with GetDriveLetter. "e" matches a Letter of "E" or "E:\", but not one of "e". The
        /// argument must not be null.
        /// </summary>
        public Boolean IsSameLetter(String diskletter)
        {
            diskletter = diskletter.ToUpper();
            if (diskletter.IndexOf(":") == -1)
                diskletter += @":\";

            return GetDriveLetter() == diskletter;
        }

        public Int64 ExpectedSize { get; set; }

        public Int64 Mode { get; set; }
        #endregion
    }
}
