/*
 * Describes one e-mail message as a storable object, with To and Bcc recipient lists that the
 * constructor creates empty.
 */
using System.Collections.Generic;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class EMail : StorableObject
    {
        public EMail()
        {
            To = new List<string>();
            Bcc = new List<string>();
        }

        public string Header { get; set; }
        public List<string> To { get; set; }
        public List<string> Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public BodyContentType BodyType { get; set; }
    }
}
