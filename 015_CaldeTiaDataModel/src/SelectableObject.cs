/*
 * An id and a name paired with a flag that says whether the item is chosen.
 */
using System;

namespace CaldeTia.DataModel
{
    public class SelectableObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Boolean Selected { get; set; }
    }
}
