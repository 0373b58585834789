/*
 * Dictionary that XmlSerializer can read and write: each entry becomes an item element holding the
 * key and then the value, each written by the default XmlSerializer for its type.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Visualizator
{
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        #region IXmlSerializable Members
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // A self-closed element such as an empty dictionary has no end tag, so after stepping
            // past it nothing more may be read.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            // Every child element is taken to be an item; the loop stops at the dictionary's
            // closing tag, which is consumed last. A repeated key makes Add throw.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                TKey key = (TKey)keySerializer.Deserialize(reader);
                TValue value = (TValue)valueSerializer.Deserialize(reader);

                Add(key, value);

                reader.ReadEndElement();
                // Skips whitespace, so the loop test sees either the next item or the closing tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (TKey key in Keys)
            {
                writer.WriteStartElement("item");

                keySerializer.Serialize(writer, key);

                TValue value = this[key];
                valueSerializer.Serialize(writer, value);

                writer.WriteEndElement();
            }
        }
        #endregion
    }
}
