// Stand-in for the framework's SmmBasics assembly: property keys, the property container and
// small helpers that the store calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Framework.SmmBasics
{
    internal sealed class PropertyKey : IPropertyKey, IEquatable<PropertyKey>
    {
        public PropertyKey(PredefinedPropertyKey key, string propertyName)
        {
            Key = key;
            PropertyName = propertyName;
        }

        public PredefinedPropertyKey Key { get; }
        public string PropertyName { get; }

        public bool Equals(PropertyKey other) => other != null && Key == other.Key && PropertyName == other.PropertyName;

        public override bool Equals(object obj) => Equals(obj as PropertyKey);

        public override int GetHashCode() => HashCode.Combine(Key, PropertyName);

        public override string ToString() => PropertyName;
    }

    public static class PropertyKeyFactory
    {
        /// <summary>
        /// A thumbnail key's name is the extension, dot included, of the side file it is kept in.
        /// </summary>
        private static readonly Dictionary<PredefinedPropertyKey, string> thumbnailNames =
            new Dictionary<PredefinedPropertyKey, string> { { PredefinedPropertyKey.Thumbnail, ".thumbnail" } };

        public static IPropertyKey Create(PredefinedPropertyKey key)
        {
            if (key == PredefinedPropertyKey.NonPredefined || !Enum.IsDefined(typeof(PredefinedPropertyKey), key))
            {
                throw new SmmException("Property key " + (int)key + " does not exist");
            }
            string name;
            return new PropertyKey(key, thumbnailNames.TryGetValue(key, out name) ? name : key.ToString());
        }

        public static IPropertyKey CreateFromCustomKey(string name)
        {
            return new PropertyKey(PredefinedPropertyKey.NonPredefined, name);
        }

        /// <summary>
        /// The predefined key of that name, or null.
        /// </summary>
        public static IPropertyKey TryCreateFromLegacyId(string name)
        {
            PredefinedPropertyKey key;
            if (Enum.TryParse(name, false, out key) && key != PredefinedPropertyKey.NonPredefined && Enum.IsDefined(typeof(PredefinedPropertyKey), key))
            {
                return Create(key);
            }
            return null;
        }

        public static IEnumerable<IPropertyKey> ThumbnailPropertyKeys => thumbnailNames.Keys.Select(Create).ToList();

        /// <summary>
        /// Keys whose values follow from the object's name.
        /// </summary>
        public static IEnumerable<IPropertyKey> PathDependentProperties => new[] { Create(PredefinedPropertyKey.FileName) };
    }

    public class PropertyContainer : IPropertyContainer
    {
        private readonly Dictionary<IPropertyKey, object> values = new Dictionary<IPropertyKey, object>();

        public int GetInt32(IPropertyKey key) => (int)values[key];
        public void SetInt32(IPropertyKey key, int value) => values[key] = value;
        public long GetInt64(IPropertyKey key) => (long)values[key];
        public void SetInt64(IPropertyKey key, long value) => values[key] = value;
        public double GetDouble(IPropertyKey key) => (double)values[key];
        public void SetDouble(IPropertyKey key, double value) => values[key] = value;
        public bool GetBoolean(IPropertyKey key) => (bool)values[key];
        public void SetBoolean(IPropertyKey key, bool value) => values[key] = value;
        public string GetString(IPropertyKey key) => (string)values[key];
        public void SetString(IPropertyKey key, string value) => values[key] = value;
        public DateTime GetTimestamp(IPropertyKey key) => (DateTime)values[key];
        public Dimension GetDimension(IPropertyKey key) => (Dimension)values[key];
        public void SetDimension(IPropertyKey key, Dimension value) => values[key] = value;
        public byte[] GetBytes(IPropertyKey key) => (byte[])values[key];
        public void SetBytes(IPropertyKey key, byte[] value) => values[key] = value;

        /// <summary>
        /// A UTC value keeps its ticks; any other is converted to UTC.
        /// </summary>
        public void SetTimestamp(IPropertyKey key, DateTime value, bool isUtc)
        {
            values[key] = isUtc ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
        }

        public bool HasProperty(IPropertyKey key) => values.ContainsKey(key);

        public object TryGetObject(IPropertyKey key)
        {
            object value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        public Type GetTypeInfo(IPropertyKey key) => values[key].GetType();

        public IEnumerable<IPropertyKey> PropertyList => values.Keys.ToList();

        public bool IsEmpty => values.Count == 0;

        public bool Remove(IPropertyKey key) => values.Remove(key);

        public IPropertyContainer Clone(HashSet<IPropertyKey> keys)
        {
            var clone = new PropertyContainer();
            foreach (var pair in values)
            {
                if (keys == null || keys.Contains(pair.Key))
                {
                    clone.values[pair.Key] = pair.Value;
                }
            }
            return clone;
        }

        public void RemoveOtherProperties(IEnumerable<IPropertyKey> keys)
        {
            var keep = new HashSet<IPropertyKey>(keys);
            foreach (var key in values.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                values.Remove(key);
            }
        }

        public IPropertyContainer Union(IPropertyContainer other)
        {
            var result = (PropertyContainer)Clone(null);
            foreach (var key in other.PropertyList)
            {
                if (!result.values.ContainsKey(key))
                {
                    result.values[key] = other.TryGetObject(key);
                }
            }
            return result;
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            foreach (var pair in values)
            {
                var bytes = pair.Value as byte[];
                text.Append(pair.Key).Append(": ").Append(bytes != null ? bytes.Length + " bytes" : pair.Value).Append('\n');
            }
            return text.ToString();
        }
    }

    public static class MetadataComparer
    {
        /// <summary>
        /// Two file times are the same when their ticks are.
        /// </summary>
        public static bool AreEqual(DateTime one, DateTime other) => one == other;
    }

    public static class DefaultSettings
    {
        /// <summary>
        /// The folder that the framework's processes share their data in.
        /// </summary>
        public static string BaseDirectoryForSharedData { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ellemex");
    }

    /// <summary>
    /// A path on a fixed disk: the volume (may be null or empty) followed by the path on it.
    /// </summary>
    public class FixedDiskMediaPath : IMediaPath
    {
        private readonly string volume;
        private readonly string path;

        public FixedDiskMediaPath(string volume, string path, bool isDirectory, IPropertyKey propertyKey)
        {
            this.volume = volume ?? string.Empty;
            this.path = path;
        }

        public Uri FindUri() => new Uri(volume + path);
    }
}

namespace Ellemex.Framework.SmmBasics.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Reports an object that was finalized without being disposed.
        /// </summary>
        public static void NotDisposedError(this object obj)
        {
            Trace.TraceWarning("{0} was finalized without Dispose", obj.GetType().FullName);
        }
    }
}
