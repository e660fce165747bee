/*
 * Declares a mail-database reader contract: an enum picks the format passed to Open, a delegate
 * reports progress as a count out of a maximum, and Open and Close return the interface so calls
 * can chain.
 */
using System.Collections.Generic;
using CaldeTia.DataModel.Exchange;

namespace CaldeTia.Indexing.Readers
{
    public enum ExchangeVersionType
    {
        /// <summary>
        /// The only member, with value 0, so it is also the default of an unset
        /// ExchangeVersionType.
        /// </summary>
        Versi0_6 = 0
    }

    public delegate void ExchangeReaderProgressHanlder(IExchangeDataReader sender, int progress, int max);

    /// <summary>
    /// Reads mailboxes, folders and messages out of an Exchange database file.
    /// </summary>
    public interface IExchangeDataReader
    {
        event ExchangeReaderProgressHanlder ReaderProgressChanged;

        int RouteId { get; set; }

        IExchangeDataReader Open(string edbfile, string workfolder, ExchangeVersionType type);
        IExchangeDataReader Close();
        List<VMailBox> GetMailBoxes();
        List<VMailFolder> GetMailFolders();
        List<VMailMessage> GetMessages(VMailFolder parent);
        VMailMessage GetMessageDetails(VMailMessage original);
        VMailAttachment GetAttachment(string id, string tablecode);
        string ExtractAttachment(string id, string tablecode, string workfolder);
    }
}
