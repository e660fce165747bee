/*
 * Declares a callback type taking a file name and three long counts.
 */
namespace CaldeTia.DataServices.Client
{
    public delegate void TransferHandler(string filename, long transferred, long actualsize, long remotesize);
}
