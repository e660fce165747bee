// Plain stand-in for Aspose.Email's Outlook PST writer, a paid library. PersonalStorage.Create makes
// the file given; each message added to a folder is appended to it as a plain text record (folder
// path, sender, recipients, headers, subject, body, attachment names). No Outlook PST format is written.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace Aspose.Email.Mail
{
    public class MailAddress
    {
        public MailAddress(string address, string displayname)
        {
            Address = address;
            DisplayName = displayname;
        }

        public string Address { get; private set; }
        public string DisplayName { get; private set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(DisplayName) ? Address : DisplayName + " <" + Address + ">";
        }
    }

    public class MailAddressCollection : List<MailAddress>
    {
    }

    public class Attachment
    {
        public Attachment(string filename)
        {
            Name = Path.GetFileName(filename);
            Data = File.ReadAllBytes(filename);
        }

        public string Name { get; private set; }
        public byte[] Data { get; private set; }
    }

    public class MailMessage : IDisposable
    {
        public MailMessage()
        {
            Headers = new NameValueCollection();
            To = new MailAddressCollection();
            CC = new MailAddressCollection();
            Attachments = new List<Attachment>();
        }

        public string Subject { get; set; }
        public string Body { get; set; }
        public string HtmlBody { get; set; }
        public DateTime Date { get; set; }
        public MailAddress From { get; set; }
        public NameValueCollection Headers { get; private set; }
        public MailAddressCollection To { get; private set; }
        public MailAddressCollection CC { get; private set; }
        public List<Attachment> Attachments { get; private set; }

        public void AddAttachment(Attachment attachment)
        {
            Attachments.Add(attachment);
        }

        public void Dispose()
        {
            Attachments.Clear();
        }
    }
}

namespace Aspose.Email.Outlook
{
    using Aspose.Email.Mail;

    public class MapiMessage
    {
        public MailMessage Message { get; private set; }

        public static MapiMessage FromMailMessage(MailMessage message)
        {
            return new MapiMessage() { Message = message, Text = ToText(message) };
        }

        internal string Text { get; private set; }

        private static string ToText(MailMessage m)
        {
            var w = new StringWriter();
            w.WriteLine("From: " + m.From);
            w.WriteLine("To: " + string.Join(", ", m.To.Select(x => x.ToString())));
            if (m.CC.Count != 0)
                w.WriteLine("Cc: " + string.Join(", ", m.CC.Select(x => x.ToString())));
            w.WriteLine("Date: " + m.Date.ToString("r"));
            foreach (string key in m.Headers.AllKeys)
                w.WriteLine(key + ": " + m.Headers[key]);
            w.WriteLine("Subject: " + m.Subject);
            foreach (var a in m.Attachments)
                w.WriteLine("Attachment: " + a.Name + " (" + a.Data.Length + " bytes)");
            w.WriteLine();
            w.WriteLine(m.HtmlBody ?? m.Body);
            return w.ToString();
        }
    }
}

namespace Aspose.Email.Outlook.Pst
{
    public enum FileFormatVersion
    {
        Ansi,
        Unicode
    }

    public class FolderInfo
    {
        private readonly List<FolderInfo> _folders = new List<FolderInfo>();

        internal FolderInfo(PersonalStorage owner, string path)
        {
            Owner = owner;
            Path = path;
        }

        internal PersonalStorage Owner { get; private set; }
        internal string Path { get; private set; }

        public string DisplayName
        {
            get { return Path.Substring(Path.LastIndexOf('/') + 1); }
        }

        public FolderInfo GetSubFolder(string name)
        {
            return _folders.FirstOrDefault(x => x.DisplayName == name);
        }

        public FolderInfo AddSubFolder(string name)
        {
            var folder = new FolderInfo(Owner, Path + "/" + name);
            _folders.Add(folder);
            return folder;
        }

        public void AddMessage(Aspose.Email.Outlook.MapiMessage message)
        {
            File.AppendAllText(Owner.FileName, "Folder: " + Path + Environment.NewLine + message.Text + Environment.NewLine);
        }
    }

    public class PersonalStorage : IDisposable
    {
        public static PersonalStorage Create(string filename, FileFormatVersion version)
        {
            File.WriteAllText(filename, string.Empty);
            var pst = new PersonalStorage() { FileName = filename };
            pst.RootFolder = new FolderInfo(pst, string.Empty);
            return pst;
        }

        public string FileName { get; private set; }
        public FolderInfo RootFolder { get; private set; }

        public void Dispose()
        {
        }
    }
}
