/*
 * Turns an XElement tree into nested ExpandoObjects, lists and trimmed strings that can be read
 * with dynamic member access. Each Parse call adds one entry for its node to a parent supplied by
 * the caller and then recurses into the children. AddProperty either appends to a list or sets a
 * key, depending on the parent.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Xml.Linq;

namespace Selriza.Windows.Serialization
{
    public class XmlToDynamic
    {
        public static void Parse(dynamic parent, XElement node)
        {
            if (node.HasElements)
            {
                // A node counts as a list when more than one child has the first child's local
                // name. For example, <items><item>a</item><item>b</item></items> gives items.item
                // as the list ["a","b"]. Every child goes into that list whatever its name, and
                // the node's attributes are not kept.
                if (node.Elements(node.Elements().First().Name.LocalName).Count() > 1)
                {
                    //List
                    var item = new ExpandoObject();
                    var list = new List<dynamic>();
                    foreach (var element in node.Elements())
                        Parse(list, element);

                    AddProperty(item, node.Elements().First().Name.LocalName, list);
                    // Here the key is Name.ToString(), which includes any namespace as {uri}local,
                    // while the list key above uses only LocalName.
                    AddProperty(parent, node.Name.ToString(), item);
                }
                else
                {
                    var item = new ExpandoObject();

                    foreach (var attribute in node.Attributes())
                        AddProperty(item, attribute.Name.ToString(), attribute.Value.Trim());

                    //element
                    foreach (var element in node.Elements())
                        Parse(item, element);

                    AddProperty(parent, node.Name.ToString(), item);
                }
            }
            else
            {
                // A leaf becomes just its trimmed text, so its attributes are dropped.
                AddProperty(parent, node.Name.ToString(), node.Value.Trim());
            }
        }

        /// <summary>
        /// With a List parent, name is ignored and the value is appended. Any other parent is used
        /// as a string-keyed dictionary, as ExpandoObject is, and an existing key is overwritten.
        /// </summary>
        private static void AddProperty(dynamic parent, string name, object value)
        {
            if (parent is List<dynamic>)
            {
                (parent as List<dynamic>).Add(value);
            }
            else
            {
                (parent as IDictionary<String, Object>)[name] = value;
            }
        }
    }
}
