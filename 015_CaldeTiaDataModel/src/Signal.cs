/*
 * Storable signal that pairs a signal type with a target kind and a target id.
 */
using System;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class Signal : StorableObject
    {
        public SignalTargetType Target { get; set; }
        public SignalType Type { get; set; }
        public Int32 TargetId { get; set; }
    }
}
