/*
 * Engine processing modes; Configured comes first, so it is the zero default.
 */
using System;

namespace Selriza.IO.UserSpace.Model
{
    public enum ProcessingModeTypes
    {
        Configured, Lazy, Normal, Active, Dormient
    }
}
