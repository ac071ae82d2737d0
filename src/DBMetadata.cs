/*
 * Holds one metadata row as a bag of named values, where a field counts as present only after a
 * non-null value has been set. The typed properties read and write the shared AvailableValues
 * dictionary. The static converters move the special fields between their in-memory types and
 * stored forms: booleans as 0 and 1, times as ticks, and byte arrays as a "?" marker. Equals
 * compares the row's content fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Ellemex.Framework.GlobalMetadataStore
{
    /// <summary>
    /// Reprsentation of metadata object in database.
    /// </summary>
    internal class DBMetadata : IEquatable<DBMetadata>
    {
        /// <summary>
        /// Every setter ignores null, so a field once set cannot be removed through its property,
        /// and a field never set reads as null.
        /// </summary>
        public long? PKMediaObject
        {
            get => GetValue<long?>("PKMediaObject");
            set
            {
                if (value != null)
                    SetValue("PKMediaObject", value);
            }
        }

        public string ObjectId
        {
            get => GetValue<string>("ObjectId");
            set
            {
                if (value != null)
                    SetValue("ObjectId", value);
            }
        }

        public bool? IsDeleted
        {
            get => GetValue<bool?>("IsDeleted");
            set
            {
                if (value != null)
                    SetValue("IsDeleted", value);
            }
        }

        /// <summary>
        /// Stored under the key "LastChangedIndex", which is the name the converters and
        /// AvailableValues see, not the property's name.
        /// </summary>
        public long? LastChangeIndex
        {
            get => GetValue<long?>("LastChangedIndex");
            set
            {
                if (value != null)
                    SetValue("LastChangedIndex", value);
            }
        }

        public byte[] Metadata
        {
            get => GetValue<byte[]>("Metadata");
            set
            {
                if (value != null)
                    SetValue("Metadata", value);
            }
        }

        public long? Size
        {
            get => GetValue<long?>("Size");
            set
            {
                if (value != null)
                    SetValue("Size", value);
            }
        }

        public DateTime? FileModificationTime
        {
            get => GetValue<DateTime?>("FileModificationTime");
            set
            {
                if (value != null)
                    SetValue("FileModificationTime", value);
            }
        }

        public bool? IsPoisoned
        {
            get => GetValue<bool?>("IsPoisoned");
            set
            {
                if (value != null)
                    SetValue("IsPoisoned", value);
            }
        }

        public bool? IsLimitedByLicense
        {
            get => GetValue<bool?>("IsLimitedByLicense");
            set
            {
                if (value != null)
                    SetValue("IsLimitedByLicense", value);
            }
        }

        public byte[] ExtractedFields
        {
            get => GetValue<byte[]>("ExtractedFields");
            set
            {
                if (value != null)
                    SetValue("ExtractedFields", value);
            }
        }
        public long? ExtractorVersion
        {
            get => GetValue<long?>("ExtractorVersion");
            set
            {
                if (value != null)
                    SetValue("ExtractorVersion", value);
            }
        }

        public byte[] DeletedFields
        {
            get => GetValue<byte[]>("DeletedFields");
            set
            {
                if (value != null)
                    SetValue("DeletedFields", value);
            }
        }
        public byte[] SourceTypes
        {
            get => GetValue<byte[]>("SourceTypes");
            set
            {
                if (value != null)
                    SetValue("SourceTypes", value);
            }
        }

        
        private Dictionary<string, object> availableValues = new Dictionary<string, object>();
        /// <summary>
        /// Returns the live dictionary itself. Its keys are the fields set so far, spelled as the
        /// properties spell them.
        /// </summary>
        public Dictionary<string, object> AvailableValues => availableValues;
        /// <summary>
        /// Returns default(T), which is null for the nullable and array types used here, when the
        /// field is absent. The cast needs the exact boxed type, so a boxed int read as long?
        /// throws.
        /// </summary>
        private T GetValue<T>(string field)
        {
            var value = default(T);
            object v;
            if (availableValues.TryGetValue(field, out v))
                value = (T)v;
            return value;
        }
        private void SetValue<T>(string field, T value)
        {
            if (value != null)
                availableValues[field] = value;
        }

        /// <summary>
        /// The three arrays pair up by index, so a field must sit at the same position in each. A
        /// null to-converter means the stored value passes through unchanged.
        /// </summary>
        static DBMetadata()
        {
            specialFields = new string[] { "IsDeleted", "Metadata", "FileModificationTime", "IsPoisoned", "IsLimitedByLicense", "ExtractedFields", "DeletedFields", "SourceTypes" };
            specialFromFuncs = new Func<object, string>[] { ConvertFromBool, ConvertFromBytes, ConvertFromDateTime, ConvertFromBool, ConvertFromBool, ConvertFromBytes, ConvertFromBytes, ConvertFromBytes };
            specialToFuncs = new Func<object, object>[] { ConvertToBool, null, ConvertToDateTime, ConvertToBool, ConvertToBool, null, null, null };
            propertyConvertFroms = new Dictionary<string, Func<object, string>>(specialFields.Length);
            for (int i = 0; i < specialFields.Length; ++i)
            {
                propertyConvertFroms[specialFields[i]] = specialFromFuncs[i];
            }

            propertyConvertTos = new Dictionary<string, Func<object, object>>(specialFields.Length);
            for (int j = 0; j < specialFields.Length; j++)
            {
                propertyConvertTos[specialFields[j]] = specialToFuncs[j];
            }
        }

        /// <summary>
        /// Expects a boxed long: 0L gives false, and any other value, such as 1L or -1L, gives
        /// true.
        /// </summary>
        public static object ConvertToBool(object value)
        {
            return 0L != (long)value;
        }

        /// <summary>
        /// Reads a boxed long as ticks and marks the result as UTC, undoing ConvertFromDateTime;
        /// ticks of 0 give DateTime.MinValue with Kind Utc.
        /// </summary>
        public static object ConvertToDateTime(object value)
        {
            return new DateTime((long)value, DateTimeKind.Utc);
        }

        /// <summary>
        /// true becomes "1" and false becomes "0", written with the invariant culture.
        /// </summary>
        private static string ConvertFromBool(object value)
        {
            return Convert.ToInt32((bool)value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes only the ticks, so the Kind is dropped; ConvertToDateTime reads the ticks back as
        /// UTC.
        /// </summary>
        private static string ConvertFromDateTime(object value)
        {
            return ((DateTime)value).Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ignores the bytes and always returns "?", so byte fields never appear in the text.
        /// </summary>
        private static string ConvertFromBytes(object value)
        {
            return "?";
        }

        static string[] specialFields;
        static Func<object, string>[] specialFromFuncs;
        static Func<object, object>[] specialToFuncs;

        static Dictionary<string, Func<object, string>> propertyConvertFroms;

        static Dictionary<string, Func<object, object>> propertyConvertTos;

        /// <summary>
        /// Special fields use their converter, ObjectId is wrapped in double quotes (abc becomes
        /// "abc"), and other values use ToString. A null value for a plain field throws.
        /// </summary>
        public static string ConvertToString(string field, object value)
        {
            Func<object, string> func;
            if (propertyConvertFroms.TryGetValue(field, out func))
            {
                if (func != null)
                    return func(value);
            }
            if ("ObjectId" == field)
                return "\"" + value.ToString() + "\"";
            return value.ToString();
        }

        /// <summary>
        /// A field with no to-converter, or a null one, comes back exactly as passed in.
        /// </summary>
        public static object ConvertToValue(string field, object value)
        {
            Func<object, object> func;
            if (propertyConvertTos.TryGetValue(field, out func))
            {
                if (func != null)
                    return func(value);
            }
            return value;
        }

        /// <summary>
        /// Sets all 13 fields to non-null defaults, so AvailableValues holds a key for every field.
        /// </summary>
        public static DBMetadata Create4GetAllMetadata()
        {
            return new DBMetadata()
            {
                PKMediaObject = 0L,
                ObjectId = string.Empty,
                IsDeleted = false,
                Metadata = new byte[0],
                FileModificationTime = DateTime.MinValue,
                Size = 0L,
                IsPoisoned = false,
                LastChangeIndex = 0L,
                IsLimitedByLicense = false,
                ExtractedFields = new byte[0],
                ExtractorVersion = 0L,
                DeletedFields = new byte[0],
                SourceTypes = new byte[0]
            };
        }

        /// <summary>
        /// Two nulls or the same array count as equal, one null does not, and otherwise the arrays
        /// are compared element by element.
        /// </summary>
        private static bool SequenceEqual(byte[] one, byte[] other)
        {
            if (one == other)
                return true;
            if (one == null || other == null)
                return false;
            return one.SequenceEqual(other);
        }

        /// <summary>
        /// Compares every field except PKMediaObject and LastChangeIndex, so two rows differing
        /// only in key or change index are equal. Nullable fields are equal when both are unset,
        /// and a null other gives false.
        /// </summary>
        public bool Equals(DBMetadata other)
        {
            var isEqual = false;
            if (other != null)
            {
                if (this.FileModificationTime.Equals(other.FileModificationTime) &&
                    string.Equals(this.ObjectId, other.ObjectId) &&
                    this.IsDeleted.Equals(other.IsDeleted) &&
                    DBMetadata.SequenceEqual(this.Metadata, other.Metadata) &&
                    this.Size.Equals(other.Size) &&
                    this.IsPoisoned.Equals(other.IsPoisoned) &&
                    this.IsLimitedByLicense.Equals(other.IsLimitedByLicense) &&
                    DBMetadata.SequenceEqual(this.ExtractedFields, other.ExtractedFields) &&
                    this.ExtractorVersion.Equals(other.ExtractorVersion) &&
                    DBMetadata.SequenceEqual(this.DeletedFields, other.DeletedFields) &&
                    DBMetadata.SequenceEqual(this.SourceTypes, other.SourceTypes)
                   )
                    isEqual = true;
            }
            return isEqual;
        }
    }
}
