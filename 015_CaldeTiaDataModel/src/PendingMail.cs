using System;
using System.Collections.Generic;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class PendingMail : EMail
    {

        /// <summary>
        /// Recipient lists start empty rather than null, so addresses can be added at once.
        /// </summary>
        public PendingMail()
        {
            To = new List<string>();
            Bcc = new List<string>();
        }
        public MailServer Server { get; set; }

        public String LastSendError { get; set; }

        public Int32 SendTries { get; set; }

        /// <summary>
        /// Signal that an error occured while sending the mail
        /// </summary>
        /// <param name="error">the infromation of the error</param>
        public void SetSentError(String error)
        {
            LastSendError = error;
            // Records the latest error only. The try counter stops at Int32.MaxValue instead of
            // wrapping to a negative number.
            if (SendTries < Int32.MaxValue) SendTries++;
        }

        public string Signature { get; set; }
    }
}
