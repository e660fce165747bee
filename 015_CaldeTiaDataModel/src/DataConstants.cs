using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Shared sizes, formats and folder names. Renaming a folder or snapshot constant changes the
    /// names looked for on existing data.
    /// </summary>
    public class DataConstants
    {
        /// <summary>
        /// Datapart token used with Datacenters to delimit 
        /// </summary>
        public const string HTML_DATAPART_TOKEN = "---CALDETIA5772";
        /// <summary>
        /// Long-DateTime format;
        /// </summary>
        public const string LONG_DATETIME = "dd/MMM/yyyy HH:mm:ss";
        /// <summary>
        /// Short-DateTime format;
        /// </summary>
        public const string SHORT_DATETIME = "dd/MM/yyyy HH:mm:ss";
        /// <summary>
        /// Max bytes sent via network to the cloud backup agents
        /// </summary>
        public const long CLOUD_NETWORK_PACKAGE_SIZE = 1 /*MB*/ * 1048576L;
        /// <summary>
        /// CRC samples are 1 MiB, the same as the upload package size.
        /// </summary>
        public const long CRC_SAMPLE_SIZE = 1048576L;
        /// <summary>
        /// Downloads use 4 MiB packages, which is 4 times the upload package size.
        /// </summary>
        public const long CLOUD_DOWNLOAD_NETWORK_PACKAGE_SIZE = 4 * 1048576L;
        /// <summary>
        /// 32 * 1048576 = 33554432 bytes.
        /// </summary>
        public const long PHYSICAL_32MB = 33554432L;
        /// <summary>
        /// 4 * 1048576 = 4194304 bytes.
        /// </summary>
        public const long PHYSICAL_4MB = 4194304L; // 4MB
        /// <summary>
        /// 172 * 1024 = 176128 bytes per read.
        /// </summary>
        public const long VDDK_MAX_READ = 172/*KB*/ * 1024L;
        /// <summary>
        /// 18 * 1024 = 18432 bytes.
        /// </summary>
        public const long VDDK_MAX_READ_WRITE = 18 /*KB*/ * 1024L;
        /// <summary>
        /// 2 * 1073741824 = 2147483648 bytes, one more than int.MaxValue, so it must stay a long.
        /// </summary>
        public const long PHYSICAL_2GB = 2147483648L; // 2GB
        /// <summary>
        /// Internal snapshot name, may not need to be modified
        /// </summary>
        public const string SNAPSHOT_NAME = "CALDETIA";
        /// <summary>
        /// Local diffgram filename factory, replica of disk factory behavior
        /// </summary>        
        public const string DIFF_EXTRACT_SNAPSHOT_NAME = "DE_CALDETIA";
        /// <summary>
        /// Folder for packed data
        /// </summary>
        public const string PACKED_FOLDER = "___packed____";
        /// <summary>
        /// Folder in which diffgram data dirs are
        /// </summary>
        public const string DIFFGRAM_FOLDER = "___diffgrams___";
        /// <summary>
        /// Folder for diffgram CRC history copies
        /// </summary>
        public const string DIFFGRAM_CRC_FOLDER = "___diffgrams_CRC___";
        /// <summary>
        /// Temporary backup folder for restore purposes
        /// </summary>
        public const string DIFFGRAM_RESTORE_FOLDER = "___diffgrams__restore___";
        /// <summary>
        /// Folder for CRC Hashes
        /// </summary>
        public const string DIFFS_CRC_FOLDER = "___CRC___";
        /// <summary>
        /// Backup folder for CRC Hashes
        /// </summary>
        public const string DIFFS_CRC_FOLDER_BACKUP = "___CRC_BACKUP___";
        /// <summary>
        /// Tag for an active uploading operation on the current instance
        /// </summary>
        public const string CLOUD_INSTANCE_LOCK_TAG = "___CloudUploading___";
        /// <summary>
        /// Tag for an smart frames in a directory where a instance is being uploaded
        /// </summary>
        public const string CLOUD_SMARTFRAMES_TAG = ".CTX-";
        /// <summary>
        /// Global staging folder
        /// </summary>
        public const string GLOBAL_STAGING_FOLDER = "__frames_staging__";
        /// <summary>
        /// Just prefetch+cache same frame if its small?
        /// </summary>
        public const int MAX_PARTS_READ_COUNT = 256000;
        /// <summary>
        /// CRC SHA1 default hash size
        /// </summary>
        public const int CRC_HASH_SIZE = 20;
        /// <summary>
        /// Block count
        /// </summary>
        public const UInt64 BLOCK_SECTORS_COUNT = 2048UL;
        /// <summary>
        /// Maximum preloading queue size
        /// </summary>
        public const int MAX_DELIVERY_SIZE_QUEUE = 256;
        /// <summary>
        /// Mailbox restore root folder
        /// </summary>
        public const string MAIL_ROOT_FOLDER = "CaldeTia Mailbox Restore";
        /// <summary>
        /// DR snapshot name
        /// </summary>
        public const string CLOUD_DR_SNAPSHOT_NAME = "DR_CLOUD_CALDETIA";
        /// <summary>
        /// Cloud snapshot name
        /// </summary>
        public const string CLOUD_SNAPSHOT_NAME = "CLOUD_CALDETIA";
        /// <summary>
        /// DR snapshot name
        /// </summary>
        public const string BACKUP_DR_SNAPSHOT_NAME = "DR_BACKUP_CALDETIA";
        /// <summary>
        /// Cloud snapshot name
        /// </summary>
        public const string BACKUP_SNAPSHOT_NAME = "BACKUP_CALDETIA";
    }
}
