/*
 * Alert mailing settings: a mode, a MailServer and free-text recipients. Both classes split
 * recipient text on line breaks and ';', and Mailing also splits on spaces. MailServer holds SMTP
 * connection data and prints it with the password masked.
 */
using System;
using System.Collections.Generic;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class Mailing
    {
        public Mailing()
        {
            this.Server = new MailServer();
        }
        public MailingMode Mode { get; set; }
        public MailServer Server { set; get; }
        public string Recipients { set; get; }
        public Mailing Clone()
        {
            // Server goes through its own Clone, so a null Server throws here. Mode and Recipients
            // are copied as values.
            return new Mailing() { Mode = this.Mode, Server = (MailServer)this.Server.Clone(), Recipients = this.Recipients };
        }
        /// <summary>
        /// CR, LF and spaces all become ';'. "a@x b@y\r\nc@z" becomes "a@x;b@y;;c@z" and splits to
        /// three addresses, with empty pieces dropped.
        /// </summary>
        public string[] GetAllRecipients()
        {
            if (string.IsNullOrEmpty(Recipients))
                return new string[0];
            string toReplace = Recipients.Replace("\r", ";");
            toReplace = toReplace.Replace("\n", ";");
            toReplace = toReplace.Replace(" ", ";");
            toReplace = toReplace.Replace(";;", ";");
            return toReplace.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public bool IncludeNotes { get; set; }
    }

    public class MailServer : StorableObject, ICloneable
    {
        /// <summary>
        /// Port defaults to 25.
        /// </summary>
        public MailServer()
        {
            Port = 25;
        }
        public string Sender { get; set; }
        public string DefaultRecipient { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseSSL { get; set; }

        /// <summary>
        /// Unlike Mailing.GetAllRecipients, spaces are kept and only CR and LF become ';'. The loop
        /// collapses runs of ';' until none are doubled.
        /// </summary>
        public IEnumerable<string> GetAllRecipients()
        {
            if (string.IsNullOrEmpty(DefaultRecipient))
                return new List<string>();
            string toReplace = DefaultRecipient.Replace("\r", ";");
            toReplace = toReplace.Replace("\n", ";");
            while (toReplace.IndexOf(";;") != -1)
                toReplace = toReplace.Replace(";;", ";");
            return toReplace.Split(new char[]{';'},StringSplitOptions.RemoveEmptyEntries);
        }

        public string ToFullString()
        {
            string result = Address + ":" + Port.ToString();
            if (!string.IsNullOrEmpty(UserName))
            {
                result += " (" + UserName;
                if (!string.IsNullOrEmpty(Password))
                    result += "/*********";
                result += ")";
            }

            return result;
        }
    }
}
