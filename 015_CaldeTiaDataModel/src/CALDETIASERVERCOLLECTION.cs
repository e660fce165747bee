/*
 * A plain List of CaldeTiaServer that adds no members of its own.
 */
using System.Collections.Generic;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class CaldeTiaServerCollection : List<CaldeTiaServer>
    {
    }
}
