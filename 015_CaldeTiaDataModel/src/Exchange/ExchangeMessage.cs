/*
 * Data shapes for browsing and restoring Exchange mail: mailboxes, folders, messages, attachments
 * and addresses, plus MailRestoreData, which bundles a root entry with a mailbox and lists of
 * folder and message strings. VMailAddress builds a display string from whichever parts are
 * present, and VMailMessage.FullFrom relies on it. VMailMessage.Fix fills in empty addresses and
 * replaces null lists before a message is used.
 */
using System;
using System.Collections.Generic;

namespace CaldeTia.DataModel.Exchange
{
    public class VMailAttachment
    {
        public string Content { get; set; }
        public string Id { get; set; }
        public string BodyId { set; get; }
        public string Filename { set; get; }
        public long Size { get; set; }
    }

    public class VMailBox
    {
        public string Name { get; set; }
        public string PurgedName { get; set; }
        public string Id { get; set; }
        public string UserName { get;set; }
        public string FullUserName { get; set; }
    }

    public class MailRestoreData
    {
        public VFileSystemEntry Root { get; set; }
        public VMailBox Mailbox { get; set; }
        public List<string> Folders { get; set; }
        public List<string> Messages { get; set; }
    }
    
    public class VMailStructure
    {
        public List<VMailBox> Boxes { get; set; }
        public List<VMailFolder> Folders { get; set; }
    }

    public class VMailFolder
    {
        public string Id { get; set; }
        public bool IsInbox { get; set; }
        public string ParentId { get; set; }
        public string ParentMailBoxId { set; get; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string TableCode { get; set; }
        public bool RestoreMessages { get; set; }
    }

    public class VMailAddress
    {
        public string Display { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// If Display is empty, Address is returned as is, which may be null. If Address is empty,
        /// Display is returned. When both are set they are combined: Display "Ann" and Address
        /// "ann@x" give "Ann (ann@x)".
        /// </summary>
        public override string ToString()
        {
            if (String.IsNullOrEmpty(Display))
                return Address;
            if (String.IsNullOrEmpty(Address))
                return Display;
            
            return Display + " (" + Address + ")";
        }

    }
    public class VMailMessage
    {
        public bool IsChecked { get; set; }
        public string Id { set; get; }
        public string ParentId { set; get; }
        public string NumericId { set; get; }
        public string BodyId { set; get; }
        public string ParentFolderId { set; get; }
        public string ParentMailboxId { set; get; }
        public VMailAddress From { get; set; }
        /// <summary>
        /// Returns an empty string instead of null when no sender is set.
        /// </summary>
        public string FullFrom { get { if (From == null) return string.Empty; return From.ToString(); } }
        public List<VMailAddress> To { get; set; }
        public List<VMailAddress> Cc { get; set; }
        public string OUFrom { get; set; }
        public string OUTo { get; set; }
        public string Subject { get; set; }
        public string Topic { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public MessageFormat Format { get; set; }
        public string TableCode { set; get; }
        public DateTime Date { get; set; }
        public DateTime ReplyDate { get; set; }
        public List<Variable> Header { get; set; }
        public string Route { get; set; }
        public bool HasAttachments { set; get; }
        public List<VMailAttachment> Attachments { get; set; }
        
        public string SMTPSource { set; get; }

        /// <summary>
        /// From must be non-null, because its Address is read without a check. Only empty or null
        /// addresses are overwritten, with fixaddress, so existing addresses are kept.
        /// </summary>
        public void Fix(string fixaddress)
        {
            if (string.IsNullOrEmpty(From.Address))
                From.Address = fixaddress;

            // Null To, Cc and Header lists become empty lists, so after Fix callers can iterate
            // them without null checks. A null element inside To or Cc would still throw in the
            // loops.
            if (To == null)
                To = new List<VMailAddress>();

            foreach (VMailAddress receiver in To)
                if (string.IsNullOrEmpty(receiver.Address))
                    receiver.Address = fixaddress;

            if (Cc == null)
                Cc = new List<VMailAddress>();

            foreach (VMailAddress receiver in Cc)
                if (string.IsNullOrEmpty(receiver.Address))
                    receiver.Address = fixaddress;

            if (Header == null)
                Header = new List<Variable>();
        }
    }
}
