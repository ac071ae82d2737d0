// Stand-in for the framework's SmmBasics assembly: the property section of the stored metadata
// format, in a layout of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Framework.SmmBasics
{
    /// <summary>
    /// Layout: the property count (Int32), then per property the key (Int32 code, plus the name
    /// for a custom key), a type byte and the value. Byte arrays over the threshold, and values of
    /// path keys, are written as links to their side files.
    /// </summary>
    public static class PropertyConverter
    {
        private enum TypeCode : byte
        {
            Int32,
            Int64,
            Double,
            Boolean,
            String,
            Timestamp,
            Dimension,
            Bytes,
            Link,
        }

        public static void WritePropertiesToStream(IPropertyContainer container, BinaryWriter writer, IBinaryDataHandler handler, string suffix, int threshold)
        {
            var keys = new List<IPropertyKey>(container.PropertyList);
            writer.Write(keys.Count);
            foreach (var key in keys)
            {
                writer.Write((int)key.Key);
                if (key.Key == PredefinedPropertyKey.NonPredefined)
                {
                    writer.Write(key.PropertyName);
                }

                object value = container.TryGetObject(key);
                if (value is int)
                {
                    writer.Write((byte)TypeCode.Int32);
                    writer.Write((int)value);
                }
                else if (value is long)
                {
                    writer.Write((byte)TypeCode.Int64);
                    writer.Write((long)value);
                }
                else if (value is double)
                {
                    writer.Write((byte)TypeCode.Double);
                    writer.Write((double)value);
                }
                else if (value is bool)
                {
                    writer.Write((byte)TypeCode.Boolean);
                    writer.Write((bool)value);
                }
                else if (value is string)
                {
                    writer.Write((byte)TypeCode.String);
                    writer.Write((string)value);
                }
                else if (value is DateTime)
                {
                    writer.Write((byte)TypeCode.Timestamp);
                    writer.Write(((DateTime)value).ToBinary());
                }
                else if (value is Dimension)
                {
                    writer.Write((byte)TypeCode.Dimension);
                    writer.Write(((Dimension)value).Width);
                    writer.Write(((Dimension)value).Height);
                }
                else if (value is byte[])
                {
                    var bytes = (byte[])value;
                    bool isLink = false;
                    if (handler != null && handler.IsPropertyPath(key))
                    {
                        isLink = true;
                    }
                    else if (handler != null && bytes.Length > threshold)
                    {
                        bytes = handler.SerializeBytesInProperty(bytes, key, suffix);
                        isLink = true;
                    }
                    writer.Write((byte)(isLink ? TypeCode.Link : TypeCode.Bytes));
                    writer.Write(bytes.Length);
                    writer.Write(bytes);
                }
                else
                {
                    throw new SmmException("Property " + key + " has an unsupported type " + value.GetType());
                }
            }
        }

        /// <summary>
        /// Reads the properties into container. Keys outside keySet (null for all) and keys that
        /// no longer exist are read past. A link is read back as the content of the file it names;
        /// a link whose file is missing gives no property.
        /// </summary>
        public static void ReadPropertiesFromStream(IPropertyContainer container, BinaryReader reader, short version, IEnumerable<IPropertyKey> keySet, IBinaryDataHandler handler)
        {
            var wanted = keySet == null ? null : new HashSet<IPropertyKey>(keySet);
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var code = (PredefinedPropertyKey)reader.ReadInt32();
                IPropertyKey key = null;
                if (code == PredefinedPropertyKey.NonPredefined)
                {
                    key = PropertyKeyFactory.CreateFromCustomKey(reader.ReadString());
                }
                else
                {
                    try
                    {
                        key = PropertyKeyFactory.Create(code);
                    }
                    catch (SmmException)
                    {
                        // The key no longer exists: its value is still read past below.
                    }
                }

                object value;
                switch ((TypeCode)reader.ReadByte())
                {
                    case TypeCode.Int32: value = reader.ReadInt32(); break;
                    case TypeCode.Int64: value = reader.ReadInt64(); break;
                    case TypeCode.Double: value = reader.ReadDouble(); break;
                    case TypeCode.Boolean: value = reader.ReadBoolean(); break;
                    case TypeCode.String: value = reader.ReadString(); break;
                    case TypeCode.Timestamp: value = DateTime.FromBinary(reader.ReadInt64()); break;
                    case TypeCode.Dimension: value = new Dimension(reader.ReadInt32(), reader.ReadInt32()); break;
                    case TypeCode.Bytes: value = reader.ReadBytes(reader.ReadInt32()); break;
                    case TypeCode.Link:
                        value = reader.ReadBytes(reader.ReadInt32());
                        if (key != null && handler != null && (wanted == null || wanted.Contains(key)))
                        {
                            value = ReadLinkedFile(handler.DeserializeBytesInProperty((byte[])value, key));
                        }
                        break;
                    default:
                        throw new SmmException("Unknown property type in stream");
                }

                if (key != null && value != null && (wanted == null || wanted.Contains(key)))
                {
                    SetObject(container, key, value);
                }
            }
        }

        /// <summary>
        /// The link holds a 4-byte key hash, then the UTF-8 path of the file.
        /// </summary>
        private static byte[] ReadLinkedFile(byte[] link)
        {
            string path = Encoding.UTF8.GetString(link, sizeof(int), link.Length - sizeof(int));
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private static void SetObject(IPropertyContainer container, IPropertyKey key, object value)
        {
            if (value is int) container.SetInt32(key, (int)value);
            else if (value is long) container.SetInt64(key, (long)value);
            else if (value is double) container.SetDouble(key, (double)value);
            else if (value is bool) container.SetBoolean(key, (bool)value);
            else if (value is string) container.SetString(key, (string)value);
            else if (value is DateTime) container.SetTimestamp(key, (DateTime)value, true);
            else if (value is Dimension) container.SetDimension(key, (Dimension)value);
            else container.SetBytes(key, (byte[])value);
        }
    }
}
