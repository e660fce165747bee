/*
 * Wraps a numeric Win32-style error code and a message in an exception for the CallbackFS
 * namespace. The code given to a constructor is kept in mErrorCode, and both the ErrorCode
 * override and DecodeException return it, so callers see this stored value.
 * GetMessageFromErrorCode turns a raw code into text: a few codes use the static strings below,
 * and all others use the system's Win32 message.
 */
namespace CallbackFS {
    [System.Serializable()]
    public class ECBFSError: System.ComponentModel.Win32Exception, System.IDisposable{
        /// <summary>
        /// The uint code is cast to int for both the base class and the field, so a value above
        /// int.MaxValue turns negative; for example, 0x80000000 becomes -2147483648.
        /// </summary>
        public ECBFSError(string Message, uint ErrorCode): base((int)ErrorCode, Message){
            mErrorCode = (int)ErrorCode;
            // A zero code is stored as -1, so ErrorCode never reports 0 here, while
            // NativeErrorCode stays 0.
            if (ErrorCode==0) mErrorCode=-1;
        }
        /// <summary>
        /// This stays 1359 when the message-only constructor runs.
        /// </summary>
        internal int mErrorCode = 1359;
        public ECBFSError(string Message): base(1359, Message){
        }

        #region properties
        /// <summary>
        /// Returns mErrorCode in place of the base ExternalException value, which comes from
        /// HResult.
        /// </summary>
        public override int ErrorCode{
            get{
                return mErrorCode;
            }
        }


        /// <summary>
        /// Shows only the message, with no type name or stack trace.
        /// </summary>
        public override string ToString(){
            return Message;
        }
        internal static string GetMessageFromErrorCode(uint ErrorCode) {
            switch ((int)ErrorCode) {
                case 21:
                    return errNotInitialized;
                case 7002:
                    return errInvalidData;
                case 7049:
                    return errProductID;
                case 7055:
                    return errInvalidKey;
                case 7056:
                    return errExpired;
                // Any other code, such as 5, gets the text that Win32Exception builds for that
                // code.
                default:
                    return new System.ComponentModel.Win32Exception((int)ErrorCode).Message;
            }
        }
        public int DecodeException() {
            return mErrorCode;
        }
        internal static string errInvalidKey = "Not valid license key";
        internal static string errExpired = "Your license key is expired";
        internal static string errProductID = "License key is used with not proper product";
        internal static string errInvalidData = "License key missing some information";
        internal static string errNotInitialized = "Inititalization error. Invoke CallbackFileSystem::Initialize() method first";
        internal static string errStorageNotActive = "Storage is Not Active";
        internal static string errStorageIsActive = "Storage is Active";
        internal static string errInvalidMountingPointIndex = "Invalid Index Value for Mounting Point";
        internal static string errInvalidSectorSize = "Invalid sector size";
        internal static string errUnknown = "Unknown error";
        #endregion


        #region IDisposable implementation
        protected virtual void Dispose( [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool t ) {
        }

        public void Dispose() {
            Dispose( true );
            System.GC.SuppressFinalize(this);
        }
        #endregion
    }
}
