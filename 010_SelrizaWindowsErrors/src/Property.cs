/*
 * A name and value pair attached to error reports and app data.
 */
using Newtonsoft.Json;

namespace Selriza.Windows.Errors
{
    public class Property
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
