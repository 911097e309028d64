/*
 * Converts values to and from DataContract byte arrays with a shared list of known types, so a
 * round trip needs the same T on both sides.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Welbetor.IA.iPCS.UACS.CommonData;

namespace Welbetor.IA.iPCS.UACS.WCFCommonLibrary
{
    /// <summary>
    /// 通信データを DataContract 形式のバイト列に変換します。
    /// </summary>
    public static class MessageFormat
    {
        /// <summary>
        /// インターフェースや object として渡されるデータの実体の型です。
        /// </summary>
        private static readonly Type[] KnownTypes = { typeof(AttributesRecipe), typeof(SearchCondition) };

        /// <summary>
        /// データをシリアライズします。
        /// </summary>
        /// <typeparam name="T">データの型</typeparam>
        /// <param name="data">[IN]シリアライズするデータ</param>
        /// <param name="serialized">[OUT]シリアライズしたバイト列</param>
        public static void SerializeDataContract<T>(T data, out byte[] serialized)
        {
            using (var stream = new MemoryStream())
            {
                // KnownTypes lets the serializer write and read AttributesRecipe or
                // SearchCondition instances held in members declared as object or an interface,
                // such as a List<object>; any other concrete type in such a member fails to
                // serialize.
                new DataContractSerializer(typeof(T), KnownTypes).WriteObject(stream, data);
                serialized = stream.ToArray();
            }
        }

        /// <summary>
        /// バイト列をデシリアライズします。
        /// </summary>
        /// <typeparam name="T">データの型</typeparam>
        /// <param name="serialized">[IN]シリアライズされたバイト列 (null の場合は既定値)</param>
        /// <param name="data">[OUT]デシリアライズしたデータ</param>
        public static void DeserializeDataContract<T>(byte[] serialized, out T data)
        {
            // A null input yields default(T), so reference types come back as null and value types
            // as their zero value instead of throwing.
            data = default(T);
            if (serialized == null)
            {
                return;
            }

            using (var stream = new MemoryStream(serialized))
            {
                data = (T)new DataContractSerializer(typeof(T), KnownTypes).ReadObject(stream);
            }
        }
    }
}
