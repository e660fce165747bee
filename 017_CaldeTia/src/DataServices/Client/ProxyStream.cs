/*
 * Plain holder with public fields only: a negotiated flag, a FileStream, an untyped object, a
 * proxy client and three strings that start empty.
 */
namespace CaldeTia.DataServices.Client
{
    using System;
    using System.IO;
    using System.ServiceModel;

    public class ProxyStream
    {
        public bool Negotiated;
        public FileStream ShareFileStream;
        public Object PhysicalInstance;
        public CaldeTiaProxyServiceClient Proxy;
        public String LocalFilename = String.Empty;
        public String RemoteFilename = String.Empty;
        public String LocalDrive = String.Empty;
    }
}
