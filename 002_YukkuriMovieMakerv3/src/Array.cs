/*
 * An ObservableCollection that XmlSerializer can save and load as a flat run of item elements,
 * each written and read by an XmlSerializer built for Tvalue. The caller writes and reads the
 * wrapping element. ReadXml steps inside it and reads items until its end tag, showing a message
 * box for an item that fails and then skipping that item.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Windows;

namespace YukkuriMovieMaker_v3
{
    public class Array<Tvalue> : ObservableCollection<Tvalue>, IXmlSerializable
    {
        #region IXmlSerializable メンバ

        public XmlSchema GetSchema()
        {
            // Returning null is the usual IXmlSerializable answer when no schema is provided.
            return (null);
        }
        public void ReadXml(XmlReader reader)
        {
            XmlSerializer valueSerializer = new XmlSerializer(typeof(Tvalue));

            if (reader.IsEmptyElement)
            {
                return;
            }

            // Moves from the wrapper's start tag to its first child, which is the first item.
            reader.Read();
            while (reader.NodeType != XmlNodeType.EndElement && reader.ReadState == ReadState.Interactive)
            {
                int depth = reader.Depth;
                try
                {
                    object item = valueSerializer.Deserialize(reader);
                    // Results that are null or not a Tvalue are dropped instead of added.
                    if (item is Tvalue && item != null)
                    {
                        Add((Tvalue)item);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    // The rest of the item that failed is skipped, so the following items are
                    // still read.
                    while (reader.Depth > depth && reader.Read()) { }
                    if (reader.Depth == depth) reader.Skip();
                }
            }
            // Consumes the wrapper's end tag, so the outer reader continues after this collection.
            reader.Read();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer valueSerializer = new XmlSerializer(typeof(Tvalue));

            foreach (Tvalue item in this)
            {
                valueSerializer.Serialize(writer, item);
            }
        }

        #endregion
    }
}
