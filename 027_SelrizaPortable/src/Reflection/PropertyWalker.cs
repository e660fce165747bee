using System.Collections.Generic;
using System.Reflection;

namespace Selriza.Reflection
{
    public static class PropertyWalker
    {
        /// <summary>
        /// Value at a dotted property path, e.g. "Owner.Name"; null when a step is null or missing.
        /// </summary>
        public static object GetValue(string path, object obj)
        {
            foreach (var name in path.Split('.'))
            {
                if (obj == null)
                    return null;
                var property = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property == null)
                    return null;
                obj = property.GetValue(obj, null);
            }
            return obj;
        }

        /// <summary>
        /// Every readable public property of the item by name.
        /// </summary>
        public static Dictionary<string, object> CreatePropertyDictionary(object item)
        {
            var dictionary = new Dictionary<string, object>();
            foreach (var property in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                    dictionary[property.Name] = property.GetValue(item, null);
            return dictionary;
        }
    }
}
