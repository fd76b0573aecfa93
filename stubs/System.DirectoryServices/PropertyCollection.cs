// Stand-in for the IIS 6 metabase through System.DirectoryServices: a key's properties are the
// attributes of its element, a multi-valued property holding one value a line.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class PropertyCollection
    {
        private readonly XElement element;

        internal PropertyCollection(XElement element)
        {
            this.element = element;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(element, propertyName); }
        }
    }

    public class PropertyValueCollection
    {
        private readonly XElement element;
        private readonly string name;
        private readonly List<string> values;
        private XAttribute attribute;

        internal PropertyValueCollection(XElement element, string name)
        {
            this.element = element;
            this.name = name;
            attribute = element == null ? null
                : element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            values = attribute == null ? new List<string>()
                : attribute.Value.Split('\n').Select(value => value.Trim()).Where(value => value.Length > 0).ToList();
        }

        /// <summary>Null when the key lacks the property, a string for one value, an object[] for several.</summary>
        public object Value
        {
            get
            {
                if (values.Count == 0)
                    return null;
                return values.Count == 1 ? (object)values[0] : values.Cast<object>().ToArray();
            }
        }

        public int Count
        {
            get { return values.Count; }
        }

        public object this[int index]
        {
            get { return values[index]; }
        }

        public void Insert(int index, object value)
        {
            // Only strings go in here, as the cast fails for any other type;
            // System.DirectoryServices also takes values such as integers.
            values.Insert(index, (string)value);
            Write();
        }

        public void Remove(object value)
        {
            values.Remove((string)value);
            Write();
        }

        private void Write()
        {
            if (attribute == null)
            {
                attribute = new XAttribute(name, "");
                element.Add(attribute);
            }
            attribute.Value = string.Join("\n", values);
        }
    }
}
