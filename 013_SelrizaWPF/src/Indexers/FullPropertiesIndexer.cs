/*
 * Builds the index text for an item by appending every value in the property dictionary that
 * PropertyWalker creates for it, with no separators between values.
 */
using Selriza.Reflection;
using System.Text;

namespace Selriza.WPF.Indexers
{
    public class FullPropertiesIndexer : IValueIndexer
    {
        public string GetIndexContent(string field, object item)
        {
            var content = new StringBuilder();
            var dictionary = PropertyWalker.CreatePropertyDictionary(item);

            foreach (var key in dictionary.Keys)
                content.Append(dictionary[key]);

            return content.ToString();
        }
    }
}
