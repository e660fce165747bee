/*
 * Serializable record pairing an id and parent id with named properties.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selriza.Windows.Errors
{
    public class AppData
    {
        public string Id { get; set; }

        public string ParentId { get; set; }

        public List<Property> Properties { get; set; }
    }
}
