/*
 * Reads and writes an ObservableDictionary through IXmlSerializable, wrapping each pair in an Item
 * element that holds the key and then the value. Serializers for TKey and TValue are built lazily
 * on the first ReadXml or WriteXml call and shared by all instances with the same type arguments.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace YukkuriMovieMaker_v3
{
    /// <summary>
    /// XmlSerializerで読み書きできるObservableDictionary
    /// 要素ごとに &lt;Item&gt; を書き、その中にキーと値をそれぞれの型のXmlSerializerで書く
    /// </summary>
    public class SerializableObservableDictionary<TKey, TValue> : ObservableDictionary<TKey, TValue>, IXmlSerializable
    {
        private static XmlSerializer keySerializer;
        private static XmlSerializer valueSerializer;

        /// <summary>
        /// ObservableCollection&lt;CommonItem&gt; のような型引数を持つ型は、その型引数の派生クラスも読み書きできるようにする
        /// （XmlSerializerはXmlIncludeの無い派生クラスを扱えないため）
        /// </summary>
        private static XmlSerializer createSerializer(Type type)
        {
            // Only generic arguments count: for ObservableCollection<CommonItem>, every
            // non-abstract subclass of CommonItem in CommonItem's assembly without open generic
            // parameters is added, while a non-generic type gets no extra types.
            Type[] extraTypes = type.GetGenericArguments()
                .Where(a => a.IsClass && !a.IsSealed)
                .SelectMany(a => a.Assembly.GetTypes().Where(t => t.IsSubclassOf(a) && !t.IsAbstract && !t.ContainsGenericParameters))
                .ToArray();
            return extraTypes.Length == 0 ? new XmlSerializer(type) : new XmlSerializer(type, extraTypes);
        }

        #region IXmlSerializable メンバ

        public XmlSchema GetSchema()
        {
            return (null);
        }

        public void ReadXml(XmlReader reader)
        {
            if (keySerializer == null) keySerializer = createSerializer(typeof(TKey));
            if (valueSerializer == null) valueSerializer = createSerializer(typeof(TValue));

            // 空要素には終了タグが無い
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            while (reader.MoveToContent() != XmlNodeType.EndElement)
            {
                // Each Item must hold the key element followed by the value element, in that
                // order.
                reader.ReadStartElement("Item");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                // Pairs are added to any existing contents, and a repeated key throws from Add.
                Add(key, value);
            }
            // 親の終了タグを読み、外側の読み込みを次の要素へ進める
            reader.ReadEndElement();
        }

        /// <summary>
        /// 自身の要素は外側のシリアライザが書く
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            if (keySerializer == null) keySerializer = createSerializer(typeof(TKey));
            if (valueSerializer == null) valueSerializer = createSerializer(typeof(TValue));

            // Pairs are written in insertion order, which ReadXml restores.
            foreach (var item in this)
            {
                writer.WriteStartElement("Item");
                keySerializer.Serialize(writer, item.Key);
                valueSerializer.Serialize(writer, item.Value);
                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
