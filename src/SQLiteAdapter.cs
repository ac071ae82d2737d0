using Ellemex.Framework.SmmContracts;
using System.Collections.Generic;
using System.IO;
using System;
using System.Data.SQLite;
using System.Data.Common;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Text;
using Ellemex.Framework.SmmBasics.Extensions;

namespace Ellemex.Framework.GlobalMetadataStore
{
    class SQLiteAdapter : IDataStorageAdapter, IDisposable
    {
        /// <summary>
        /// The one connection every connector shares: BeginActions hands this same object to each
        /// SQLiteConnector it creates, InitializeDatabase sets its connection string and opens it,
        /// and Dispose closes it and sets it to null.
        /// </summary>
        private DbConnection dbConnection = new SQLiteConnection();

        private const string connectStringTemplate = "Data Source={0}";
        /// <summary>
        /// Zero means no row: IsMediaObjectExisted compares the fetched PKMediaObject against it,
        /// and StoreMetadata returns it when no INSERT or UPDATE text could be built because the
        /// metadata had no values.
        /// </summary>
        public const long INVALID_ID = 0;

        public const int INVALID_DBVERSION = 0;
        private const int dbVersion = 1;


        internal TransactionNumberManager TransactionNumberManager
        {
            get;
            set;
        }

        private Ellemex.Framework.SmmContracts.ISimpleIpc messenger;

        /// <summary>
        /// Configuration-table keys: the first holds the major schema version as text, checked
        /// against user_version; the second holds the database GUID written by
        /// SetupActionStoreDbId.
        /// </summary>
        private const string DatabaseVersionKey = "Database.Version.Version";
        private const string DatabaseIdentifierKey = "DatabaseIdentifier";

        /// <summary>
        /// Opens or creates the database at databasePath and brings its schema up to the newest
        /// version in databaseVersions before returning; messenger is only kept and passed to each
        /// connector.
        /// </summary>
        public SQLiteAdapter(string databasePath, Ellemex.Framework.SmmContracts.ISimpleIpc messenger)
        {
            try
            {
                // A null or empty path is rejected before any folder or file is touched; the throw
                // still passes through the catch below, which disposes the unopened connection.
                if (string.IsNullOrEmpty(databasePath))
                {
                    throw new ArgumentException("You need to specify a path for the database", "databasePath");
                }

                // Creates the parent folder and any missing intermediate folders, because opening
                // the database file does not create directories; an existing folder is left as it
                // is.
                Directory.CreateDirectory(Path.GetDirectoryName(databasePath));
                this.messenger = messenger;

                InitializeDatabase(databasePath);
            }
            catch
            {
                // Any failure, including one from the schema upgrade, closes and releases the
                // connection before the original exception propagates, since the caller never gets
                // an adapter to dispose.
                Dispose();
                throw;
            }
        }

        #region implementation of IDataStorageServer
        /// <summary>
        /// Fills metadata in place for the object with the given id: the keys already present in
        /// metadata.AvailableValues name the columns to read. Returns true only when a row was
        /// found; false when no row matches or metadata has no keys.
        /// </summary>
        public bool GetMetadata(IDataStorageConnector connector, string id, DBMetadata metadata)
        {
            bool ret = false;

            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    
                    String cmdString = FormSQLiteMetadataQueryCommand(id, metadata);
                    if (string.IsNullOrEmpty(cmdString))
                    {
                        return false;
                    }

                    cmd.CommandText = cmdString;
                    // read back some info
                    using (DbDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        // Only the first row is used; if none matches, metadata keeps the values
                        // it came with and the method returns false.
                        if (reader.Read())
                        {
                            int index = 0;
                            // assume the value's order  for Metadata, dateModified and size are the same between
                            // "metadata.AvailableValues" and readered
                            // All of them are stored at MediaObject table;

                            // iterator over the order of metadata.AvailableValues.keyes()
                            // and fetch correspondent data from reader. 
                            foreach (String key in new List<String>(metadata.AvailableValues.Keys))
                            {
                                // Columns and keys are matched by position, relying on the SELECT
                                // having been built from the same key enumeration. Keys were
                                // copied into a list first because entries are removed or
                                // reassigned in this loop, which would break a live dictionary
                                // enumerator. A NULL column removes its key, so callers test for
                                // presence rather than for null.
                                if (reader.IsDBNull(index))
                                {
                                    metadata.AvailableValues.Remove(key);
                                }
                                else
                                {
                                    metadata.AvailableValues[key] = DBMetadata.ConvertToValue(key, reader.GetValue(index));
                                }
                                index++;
                            }
                            ret = true;
                        }

                    }
                }
            }
            catch (DbException dbEx)
            {
                // HandleDatabaseException always throws, so ret is returned only when no database
                // error occurred.
                HandleDatabaseException("GetMetadata Failed", dbEx);
            }

            return ret;
        }

        /// <summary>
        /// Returns null when the key has no row; otherwise a DBConfiguration holding the stored
        /// text under the same key.
        /// </summary>
        public DBConfiguration GetConfiguration(IDataStorageConnector connector, string key)
        {
            DBConfiguration resultConfig = null;

            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    string sqlStr = "SELECT VValue FROM Configuration WHERE VKey = @key";
                    cmd.CommandText = sqlStr;
                    AddTextParameter(cmd, "@key", key);

                    // ExecuteScalar yields null when the query returns no row, which is the
                    // not-found case; a stored value is cast straight to string.
                    object oConfigValue = cmd.ExecuteScalar();
                    if (oConfigValue != null)
                    {
                        resultConfig = new DBConfiguration()
                        {
                            Key = key,
                            Value = (string)oConfigValue,
                        };
                    }
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("GetConfiguration Failed", dbEx);
            }

            return resultConfig;
        }

        /// <summary>
        /// evInfo.FixedContent acts as a mode switch: when set, the stored version and blob are
        /// both read back into evInfo; when null, only the version is fetched. In both modes false
        /// means no history row was found.
        /// </summary>
        public bool GetExtractorVersionHistory(IDataStorageConnector connector, DBExtractorVersionHistory evInfo)
        {
            bool bResult = false;
            try
            {
                if (evInfo.FixedContent != null)
                {
                    using (DbCommand cmd = connector.Connection.CreateCommand())
                    {
                        string sqlStr = "SELECT ExtractorVersion,FixedContent FROM ExtractorVersionHistory";
                        cmd.CommandText = sqlStr;

                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                evInfo.ExtractorVersion = reader.GetInt32(0);
                                evInfo.FixedContent = (Byte[])reader.GetValue(1);
                                bResult = true;
                            }
                        }
                    }
                }
                else
                {
                    evInfo.ExtractorVersion = GetCurrentExtractorVersion(connector);
                    // 0 is what GetCurrentExtractorVersion returns for an empty table, so it
                    // counts as not found.
                    bResult = (evInfo.ExtractorVersion != 0);
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("GetExtractorVersionHistory Failed", dbEx);
            }

            return bResult;
        }

        /// <summary>
        /// Store an object's metadata.
        /// </summary>
        /// <param name="id">The id of the object to be stored.</param>
        /// <param name="md">All metadata of of the object to be stored.</param>
        /// <returns>The total Changed Index of the database after the object's metadata is stored.</returns>
        public long StoreMetadata(IDataStorageConnector connector, string id, DBMetadata md)
        {
            // Returns connector.ObjectId after writing, or INVALID_ID when the metadata had no
            // values to build a command from.
            DbConnection con = connector.Connection;
            try
            {
                using (DbCommand cmd = con.CreateCommand())
                {
                    // Try to get the media object first, in order to find whether the media objects is already stored.
                    bool fromUpdate = IsMediaObjectExisted(con, id);

                    // The id must equal to ObjectId in medadata regardless the two information are stored on different database or DataStorage Adapter.
                    if (md.ObjectId == null || id.Equals(md.ObjectId) || fromUpdate)
                    {
                        // Store the media objects if it is not existed, else update it
                        string cmdString = null;
                        // An existing row is updated in place with the columns named in md; a new
                        // row is inserted, and the insert builder adds ObjectId itself when md
                        // lacks it. If md.ObjectId is set, differs from id and no row exists,
                        // nothing is written at all.
                        if (fromUpdate)
                        {
                            cmdString = FormSQLiteMetadataUpdateCommand(id, md);
                        }
                        else
                        {
                            cmdString = FormSQLiteMetadataStoreCommand(id, md);
                        }

                        // Empty md.AvailableValues yields an empty command string, so INVALID_ID
                        // is returned instead of executing an empty statement.
                        if (string.IsNullOrEmpty(cmdString))
                        {
                            return INVALID_ID;
                        }

                        cmd.CommandText = cmdString;

                        // The four binary fields are bound as named BLOB parameters rather than
                        // spliced into the SQL text, and each is added only when it is non-null.
                        if (md.Metadata != null)
                        {
                            var binaryParam = cmd.CreateParameter();
                            binaryParam.ParameterName = "Metadata";
                            binaryParam.DbType = System.Data.DbType.Binary;
                            binaryParam.Value = md.Metadata;
                            cmd.Parameters.Add(binaryParam);
                        }
                        if (md.ExtractedFields != null)
                        {
                            var binaryParam = cmd.CreateParameter();
                            binaryParam.ParameterName = "ExtractedFields";
                            binaryParam.DbType = System.Data.DbType.Binary;
                            binaryParam.Value = md.ExtractedFields;
                            cmd.Parameters.Add(binaryParam);
                        }
                        if (md.DeletedFields != null)
                        {
                            var binaryParam = cmd.CreateParameter();
                            binaryParam.ParameterName = "DeletedFields";
                            binaryParam.DbType = System.Data.DbType.Binary;
                            binaryParam.Value = md.DeletedFields;
                            cmd.Parameters.Add(binaryParam);
                        }
                        if (md.SourceTypes != null)
                        {
                            var binaryParam = cmd.CreateParameter();
                            binaryParam.ParameterName = "SourceTypes";
                            binaryParam.DbType = System.Data.DbType.Binary;
                            binaryParam.Value = md.SourceTypes;
                            cmd.Parameters.Add(binaryParam);
                        }

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("StoreMetadata Failed", dbEx);
            }

            // The return value comes from the connector, not from this command, and is returned
            // even when the id check above skipped the write.
            return connector.ObjectId;
        }

        /// <summary>
        /// Upserts a key/value pair: a separate SELECT decides between INSERT and UPDATE, and both
        /// bind key and value as text parameters, so a null value is stored as NULL.
        /// </summary>
        public void StoreConfiguration(IDataStorageConnector connector, DBConfiguration configuration)
        {
            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    string sqlStr = string.Empty;
                    if (!IsConfigurationExisting(connector.Connection, configuration.Key))
                    {
                        sqlStr = "INSERT INTO Configuration (VKey, VValue)VALUES (@key, @value)";
                    }
                    else
                    {
                        sqlStr = "UPDATE Configuration SET VValue=@value WHERE VKey=@key";
                    }

                    cmd.CommandText = sqlStr;
                    AddTextParameter(cmd, "@key", configuration.Key);
                    AddTextParameter(cmd, "@value", configuration.Value);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("StoreConfiguration Failed", dbEx);
            }
        }

        /// <summary>
        /// Keeps a single ExtractorVersionHistory row: inserts it when GetCurrentExtractorVersion
        /// reports 0, otherwise rewrites the row whose version equals the current one. The version
        /// number is formatted into the SQL while the blob is bound to the positional ?
        /// placeholder.
        /// </summary>
        public void StoreExtractorVersionHistory(IDataStorageConnector connector, DBExtractorVersionHistory versionInfo)
        {
            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    string sqlStr = null;
                    int currentNumber = GetCurrentExtractorVersion(connector);
                    if (currentNumber == 0)
                    {
                        sqlStr = string.Format(CultureInfo.InvariantCulture,
                            "INSERT INTO ExtractorVersionHistory (ExtractorVersion, FixedContent) VALUES ({0}, ?)",
                            versionInfo.ExtractorVersion);
                    }
                    else
                    {
                        sqlStr = string.Format(CultureInfo.InvariantCulture,
                            "UPDATE ExtractorVersionHistory SET ExtractorVersion={0}, FixedContent=? WHERE ExtractorVersion={1}",
                            versionInfo.ExtractorVersion, currentNumber);
                    }

                    cmd.CommandText = sqlStr;
                    var binaryParam = cmd.CreateParameter();
                    binaryParam.ParameterName = "FixedContent";
                    binaryParam.DbType = System.Data.DbType.Binary;
                    binaryParam.Value = versionInfo.FixedContent;
                    cmd.Parameters.Add(binaryParam);

                    cmd.ExecuteNonQuery();

                    // Then stamps MediaObject rows with the new version, reusing this command
                    // object with new text. Example: storing version 3 over 2 rewrites history row
                    // 2 to 3, then sets every row holding 2 or NULL to 3.
                    UpgradeExtractorVersion(cmd, versionInfo.ExtractorVersion);
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("StoreExtractorVersionHistory Failed", dbEx);
            }
        }

        /// <summary>
        /// Soft-deletes one object: the row stays, its data columns are nulled and IsDeleted is
        /// set, with LastChangedIndex taken from md. md.LastChangeIndex must have a value, as
        /// .Value on an empty nullable throws InvalidOperationException before any SQL runs.
        /// </summary>
        public long DeleteMetadata(IDataStorageConnector connector, string id, DBMetadata md)
        {
            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    String cmdString = FormSQLiteMetadataDeleteCommand(id, md.LastChangeIndex.Value);

                    cmd.CommandText = cmdString;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("DeleteMetadata Failed", dbEx);
            }

            return connector.ObjectId;
        }

        /// <summary>
        /// Removes the rows for all given ids in one statement, or with isOnlyAddingMark only flags
        /// them with IsDeleted=1 and LastChangedIndex=-1, the pair GetObjectIdsMarkingAsDeleted
        /// searches for. Example: ids a and b"c give ObjectId IN ("a","b""c"). An empty sequence
        /// produces IN ("").
        /// </summary>
        public void DeleteMediaObjects(IDataStorageConnector connector, IEnumerable<string> ids, bool isOnlyAddingMark)
        {
            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    string sqlCmd = null;
                    if (!isOnlyAddingMark)
                    {
                        sqlCmd =string.Format(CultureInfo.InvariantCulture, "DELETE FROM MediaObject where ObjectId IN (\"{0}\")", string.Join("\",\"", ids.Select(EscapeSqlText)));
                    }
                    else
                    {
                        sqlCmd = string.Format(CultureInfo.InvariantCulture,"UPDATE MediaObject SET IsDeleted=1, LastChangedIndex=-1 where ObjectId IN (\"{0}\")",
                            string.Join("\",\"", ids.Select(EscapeSqlText)));
                    }

                    cmd.CommandText = sqlCmd;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("DeleteMediaObjects Failed", dbEx);
            }
        }

        /// <summary>
        /// Returns up to maxCount ObjectIds of rows carrying IsDeleted together with
        /// LastChangedIndex -1, as the marking path of DeleteMediaObjects leaves them; rows
        /// soft-deleted by DeleteMetadata appear only if their index from md was -1. A negative
        /// maxCount means no limit in SQLite.
        /// </summary>
        public IEnumerable<string> GetObjectIdsMarkingAsDeleted (IDataStorageConnector connector, int maxCount)
        {
            List<string> ids = new List<string>();
            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    cmd.CommandText = string.Format(CultureInfo.InvariantCulture, "SELECT ObjectId FROM MediaObject WHERE IsDeleted != 0 AND LastChangedIndex == -1 LIMIT {0}", maxCount);
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            ids.Add(reader.GetString(0));
                        }
                    }                    
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("GetObjectIdsMarkingAsDeleted Failed", dbEx);
            }

            return ids;
        }

        public void DeleteConfiguration(IDataStorageConnector connector, string key)
        {
            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    string cmdString = "DELETE FROM Configuration WHERE VKey = @key";

                    cmd.CommandText = cmdString;
                    AddTextParameter(cmd, "@key", key);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("DeleteConfiguration Failed", dbEx);
            }
        }

        /// <summary>
        /// Lists objects whose LastChangedIndex lies in the half-open range (start, end]: start 5
        /// and end 8 return rows with indexes 6, 7 and 8. Rows marked -1 fall outside any range
        /// whose start is -1 or more.
        /// </summary>
        public IEnumerable<string> GetMetadataIdsBetween(IDataStorageConnector connector, long start, long end)
        {
            List<string> ids = new List<string>();
            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    string sqlStr = string.Format(CultureInfo.InvariantCulture,
                        "Select ObjectId FROM MediaObject WHERE LastChangedIndex>{0} AND LastChangedIndex<={1}",
                        start, end);
                    cmd.CommandText = sqlStr;

                    using (DbDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        while (reader.Read())
                        {
                            string id = reader.GetString(0);
                            ids.Add(id);
                        }
                    }
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("GetMetadataIdsBetween Failed", dbEx);
            }

            return ids;
        }

        /// <summary>
        /// Get the metadata of all media objects matching a condition.
        /// </summary>
        /// <param name="wantedValueTemplate">Only the fields present in this metadata will be included in the result.</param>
        /// <param name="condition">Only the medias which make this condition true will be included in the result.</param>
        /// <returns>The Metadata matching the condition and only containing fields presented in the template</returns>
        public IEnumerable<DBMetadata> GetAllMetadataWhere(IDataStorageConnector connector, DBMetadata wantedValueTemplate, string condition)
        {
            // A null condition becomes empty, so every MediaObject row is returned. The condition
            // is appended right after the table name, so it must carry its own WHERE, for example
            // WHERE IsDeleted=0.
            if (condition == null)
            {
                condition = string.Empty;
            }

            List<DBMetadata> result = new List<DBMetadata>();
            try
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    String cmdString = FormSQLiteMetadataQueryCommand(wantedValueTemplate, condition);
                    if (string.IsNullOrEmpty(cmdString))
                    {
                        return result;
                    }


                    cmd.CommandText = cmdString;
                    // read back some info
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            
                            int index = 0;
                            // Each row gets a fresh DBMetadata; columns map to template keys by
                            // position, and NULL columns are left out of the result instead of
                            // being stored as null.
                            var tempKeys = new List<string>(wantedValueTemplate.AvailableValues.Keys);
                            DBMetadata md = new DBMetadata();
                            foreach (String key in tempKeys)
                            {

                                if (!reader.IsDBNull(index))
                                {
                                    object value = DBMetadata.ConvertToValue(key, reader.GetValue(index));
                                    md.AvailableValues[key] = value;
                                }
                                index++;
                            }
                            result.Add(md);
                        }
                    }
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("GetAllMetadataWhere Failed", dbEx);
            }

            return result;
        }

        /// <summary>
        /// Each call returns a new connector over the shared connection, passing actionTypes and
        /// the messenger through unchanged; callers here dispose it with using.
        /// </summary>
        public IDataStorageConnector BeginActions(BeginActionTypes actionTypes)
        {
            //Create Connector according to database Resource.
            return new SQLiteConnector(dbConnection, actionTypes, this.messenger);
        }

        /// <summary>
        /// Releases the connection and suppresses the finalizer, which would otherwise call
        /// Dispose(false).
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Explicit disposal closes and releases the connection once; setting the field to null
        /// makes later calls no-ops. From the finalizer the connection is not touched and
        /// NotDisposedError is called instead.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (dbConnection != null)
                {
                    dbConnection.Close();
                    dbConnection.Dispose();
                    dbConnection = null;
                }
            }
            else
            {
                this.NotDisposedError();
            }
        }

        ~SQLiteAdapter()
        {
            this.Dispose(false);
        }

        #region private medthod

        /// <summary>
        /// Sets the connection string, opens the file and runs the schema upgrade between
        /// UseGlobalAccessor and ReleaseGlobalAccessor; the finally releases even when opening or
        /// upgrading throws.
        /// </summary>
        private void InitializeDatabase(string databasePath)
        {
            try
            {
                GMDSFunctionalImpl.UseGlobalAccessor();

                dbConnection.ConnectionString = string.Format(
                    CultureInfo.InvariantCulture,
                    connectStringTemplate, databasePath);

                dbConnection.Open();

                // The upgrade works through connectors over this connection, so it must follow
                // Open.
                UpgradeDatabase();
            }
            finally
            {
                GMDSFunctionalImpl.ReleaseGlobalAccessor();
            }
        }

        /// <summary>
        /// Reads an embedded SQL script whose name is resolved relative to SQLiteAdapter's
        /// namespace, as GetManifestResourceStream(Type, string) does; the whole text is returned
        /// for a single ExecuteNonQuery.
        /// </summary>
        private static string GetSqlScriptFromResources(string resourceName)
        {
            using (StreamReader reader = new StreamReader(
                Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(SQLiteAdapter), resourceName)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns Guid.Empty when no identifier is stored or its value is empty; a stored value
        /// that is not GUID text makes the Guid constructor throw FormatException.
        /// </summary>
        private Guid GetDatabaseIdentifier(IDataStorageConnector connector)
        {
            Guid dbId = new Guid();

            DBConfiguration config = GetConfiguration(connector, DatabaseIdentifierKey);
            if (config != null && !string.IsNullOrEmpty(config.Value))
            {
                dbId = new Guid(config.Value);
            }

            return dbId;
        }

        /// <summary>
        /// Checks for a row with this ObjectId on the raw connection, outside any connector; a
        /// missing row gives a null scalar and so false. PKMediaObject comes back from SQLite as a
        /// 64-bit integer, which the (long) unboxing requires.
        /// </summary>
        public static bool IsMediaObjectExisted(DbConnection connection, string objectId)
        {
            long id = 0;
            try
            {
                using (DbCommand cmd = connection.CreateCommand())
                {
                    string cmdString = "SELECT PKMediaObject FROM MediaObject WHERE ObjectId = @objectId";
                    cmd.CommandText = cmdString;
                    AddTextParameter(cmd, "@objectId", objectId);

                    object oidValue = cmd.ExecuteScalar();
                    if (oidValue != null)
                    {
                        id = (long)oidValue;
                    }
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("GetPKMediaObject Failed", dbEx);
            }

            return (id != INVALID_ID);
        }


        /// <summary>
        /// Existence test StoreConfiguration uses to choose between INSERT and UPDATE.
        /// </summary>
        private static bool IsConfigurationExisting(DbConnection connection, string key)
        {
            bool exists = false;
            try
            {
                using (DbCommand cmd = connection.CreateCommand())
                {
                    string sqlStr = "SELECT VKey FROM Configuration WHERE VKey = @key";
                    cmd.CommandText = sqlStr;
                    AddTextParameter(cmd, "@key", key);

                    exists = (cmd.ExecuteScalar() != null);
                }
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("IsConfigurationExisting Failed", dbEx);
            }

            return exists;
        }

        /// <summary>
        /// Binds a string as a named text parameter; null is mapped to DBNull.Value, the ADO.NET
        /// representation of SQL NULL.
        /// </summary>
        private static void AddTextParameter(DbCommand cmd, string name, string value)
        {
            var param = cmd.CreateParameter();
            param.ParameterName = name;
            param.DbType = System.Data.DbType.String;
            param.Value = (object)value ?? DBNull.Value;
            cmd.Parameters.Add(param);
        }

        /// <summary>
        /// Doubles each double quote so the text can sit inside a double-quoted SQL literal: a"b
        /// becomes a""b. null passes through as null.
        /// </summary>
        private static string EscapeSqlText(string text)
        {
            return text == null ? null : text.Replace("\"", "\"\"");
        }

        #region database query and update command
        /// <summary>
        /// Builds a SELECT of the metadata keys as column names for one ObjectId, in the
        /// dictionary's enumeration order, which GetMetadata relies on to map columns back.
        /// Example: keys Size and IsPoisoned with id x give SELECT Size,IsPoisoned FROM MediaObject
        /// WHERE ObjectId="x". No keys give an empty string.
        /// </summary>
        private static string FormSQLiteMetadataQueryCommand(string objectId, DBMetadata metadata)
        {
            System.Text.StringBuilder properties = new System.Text.StringBuilder();
            foreach (string key in metadata.AvailableValues.Keys
                )
            {
                if (properties.Length > 0)
                {
                    properties.Append(",");
                }
                properties.Append(key);
            }

            string queryCmd = string.Empty;
            if (properties.Length > 0)
            {
                var cmd = new StringBuilder();
                cmd.AppendFormat("SELECT {0} FROM MediaObject ", properties);
                cmd.AppendFormat("WHERE ObjectId=\"{0}\"", EscapeSqlText(objectId));
                queryCmd = cmd.ToString();
            }

            return queryCmd;
        }

        /// <summary>
        /// Builds an UPDATE setting each key, used as a column name as it stands, to the SQL text
        /// ConvertToString produces for its value. Empty metadata gives an empty string, which
        /// StoreMetadata turns into INVALID_ID.
        /// </summary>
        private static string FormSQLiteMetadataUpdateCommand(string objectId, DBMetadata metadata)
        {
            System.Text.StringBuilder properties = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, object> keyValue in metadata.AvailableValues)
            {
                if (properties.Length > 0)
                {
                    properties.Append(",");
                }
                properties.Append(keyValue.Key + "=" + DBMetadata.ConvertToString(keyValue.Key, keyValue.Value));
            }

            string updateCmd = string.Empty;
            if (properties.Length > 0)
            {
                var cmd = new StringBuilder();
                cmd.AppendFormat("UPDATE MediaObject SET {0} ", properties);
                cmd.AppendFormat("WHERE ObjectId=\"{0}\"", EscapeSqlText(objectId));
                updateCmd = cmd.ToString();
            }

            return updateCmd;
        }

        /// <summary>
        /// Builds an INSERT whose column and value lists grow in step, keeping each value at its
        /// key's position. ObjectId is appended from the argument only when the metadata lacks it,
        /// so any non-empty insert includes an ObjectId column.
        /// </summary>
        private static string FormSQLiteMetadataStoreCommand(string objectId, DBMetadata metadata)
        {
            string insertCommandFormat = "INSERT INTO MediaObject ({0}) VALUES ({1})";
            System.Text.StringBuilder properties = new System.Text.StringBuilder();
            System.Text.StringBuilder values = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, object> keyValue in metadata.AvailableValues)
            {
                if (properties.Length > 0)
                {
                    properties.Append(",");
                    values.Append(",");
                }
                properties.Append(keyValue.Key);
                values.Append(DBMetadata.ConvertToString(keyValue.Key, keyValue.Value));
            }

            string insertCmd = string.Empty;
            if (properties.Length > 0)
            {
                if (!metadata.AvailableValues.ContainsKey("ObjectId"))
                {
                    properties.Append(",ObjectId");
                    values.Append(",\"" + EscapeSqlText(objectId) + "\"");
                }
                insertCmd = string.Format(CultureInfo.InvariantCulture, insertCommandFormat, properties, values);
            }

            return insertCmd;
        }

        private static string FormSQLiteMetadataDeleteCommand(string objectId, long lastChangedIndex)
        {
            // Mark IsDelete as true, avoid making clienting do delete request with id many time.
            // Besides, the actural deletion is till needed for keeping the metadata sync, but the action must occurs when all client
            // are connected. or else, client will not receive the delete message.
            return string.Format(CultureInfo.InvariantCulture,
                "UPDATE MediaObject SET IsDeleted={0}, LastChangedIndex={1},Metadata=null, FileModificationTime=null, Size=null,IsPoisoned=null, IsLimitedByLicense=null, ExtractedFields=null,ExtractorVersion=null, DeletedFields=null, SourceTypes=null WHERE ObjectId=\"{2}\"",                
                1,
                lastChangedIndex,
                EscapeSqlText(objectId));
        }

        /// <summary>
        /// Template overload: same column list as the id overload, but the caller's condition text
        /// follows the table name verbatim instead of an ObjectId filter.
        /// </summary>
        private static string FormSQLiteMetadataQueryCommand(DBMetadata metadataTemplate, string condition)
        {
            System.Text.StringBuilder properties = new System.Text.StringBuilder();
            foreach (string key in metadataTemplate.AvailableValues.Keys
                )
            {
                if (properties.Length > 0)
                {
                    properties.Append(",");
                }
                properties.Append(key);
            }

            string queryCmd = string.Empty;
            if (properties.Length > 0)
            {
                var cmd = new StringBuilder();
                cmd.AppendFormat("SELECT {0} FROM MediaObject {1}", properties, condition);
                queryCmd = cmd.ToString();
            }

            return queryCmd;
        }

        #endregion
        /// <summary>
        /// Used to handle a database exception.
        /// </summary>
        /// <param name="func">The db operation invoked this method</param>
        /// <param name="ex">The database exception indicating the operation failure</param>
        public static void HandleDatabaseException(string func, DbException ex)
        {
            Trace.WriteLine("*******GMDS error*******" + func + ":" + ex.Message);
            var sqliteEx = ex as SQLiteException;

            DBErrorCode errorCode = DBErrorCode.Unknown;
            string msg = string.Empty;

            // Only SQLite exceptions are classified; any other DbException keeps
            // DBErrorCode.Unknown and only the shared suffix as message. Busy, Locked, Interrupt
            // and IoErr map to Busy, Full to DiskFull, Ok stays Unknown, and every other code,
            // listed or not, becomes FatalError.
            if (sqliteEx != null)
            {
                switch (sqliteEx.ResultCode)
                {
                    case SQLiteErrorCode.Full:
                        errorCode = DBErrorCode.DiskFull;
                        msg = "Disk is full of data.";
                        break;
                    case SQLiteErrorCode.Busy:
                    case SQLiteErrorCode.Locked:
                    case SQLiteErrorCode.Interrupt:
                    case SQLiteErrorCode.IoErr:
                        errorCode = DBErrorCode.Busy;
                        msg = "The Operation can not be finished, please try it again later";
                        break;
                    case SQLiteErrorCode.Ok:
                        msg = "Exception with OK error code, strange!";
                        break;
                    case SQLiteErrorCode.NoMem:
                    case SQLiteErrorCode.ReadOnly:
                    case SQLiteErrorCode.Corrupt:
                    case SQLiteErrorCode.NotFound:
                    default:
                        errorCode = DBErrorCode.FatalError;
                        msg = "Fatal error interrupted the operation.";
                        break;
                }
            }

            msg += "Detailed information locates in GlobalMetadataStoreDatabaseException.InnerException.";

            // Always throws, with the original exception as InnerException, so the callers' catch
            // blocks never fall through to their normal return.
            throw new GlobalMetadataStoreDatabaseException(errorCode, msg, ex);
        }
        /// <summary>
        /// Sets ExtractorVersion on every MediaObject row whose value differs from newVersion or is
        /// NULL; the ISNULL test is needed because != never matches NULL in SQL.
        /// </summary>
        private static void UpgradeExtractorVersion(DbCommand cmd, int newVersion)
        {
            try
            {
                StringBuilder sab = new StringBuilder();
                sab.AppendFormat(CultureInfo.InvariantCulture,
                    "UPDATE MediaObject SET ExtractorVersion = {0} WHERE  ExtractorVersion != {1} OR ExtractorVersion ISNULL",
                    newVersion, newVersion);
                cmd.CommandText = sab.ToString();
                cmd.ExecuteNonQuery();
            }
            catch (DbException dbEx)
            {
                HandleDatabaseException("UpgradeExtractorVersion Failed", dbEx);
            }
        }

        /// <summary>
        /// Reads the first ExtractorVersion in the history table, or 0 when it is empty. SQLite
        /// returns integers as long, so the value is unboxed as long before narrowing to int.
        /// Database errors are left to the callers' catch blocks.
        /// </summary>
        private static int GetCurrentExtractorVersion(IDataStorageConnector connector)
        {
            using (DbCommand cmd = connector.Connection.CreateCommand())
            {
                string sqlStr = "SELECT ExtractorVersion FROM ExtractorVersionHistory";
                cmd.CommandText = sqlStr;

                object oVersion = cmd.ExecuteScalar();
                int result = 0;
                if (oVersion != null)
                {
                    result = (int)(long)oVersion;
                }

                return result;
            }
        }
        /// <summary>
        /// Get the data store version from db
        /// </summary>
        /// <returns> The version with major number is the exact version. minor number can be ignored.</returns>
        private Version GetCurrentDataStoreSchemeVersion()
        {
            // Uses its own connector with no actions, disposed on return, so it can run before the
            // upgrade and again after it.
            using (IDataStorageConnector connector = BeginActions(BeginActionTypes.None))
            {
                using (DbCommand cmd = connector.Connection.CreateCommand())
                {
                    Version schemeVersion = new Version();
                    cmd.CommandText = "PRAGMA user_version;";
                    var value = cmd.ExecuteScalar();

                    if (value != null)
                    {
                        // user_version is a 64-bit integer; 1 becomes Version 1.0.
                        schemeVersion = new Version((int)(long)value, 0);
                    }

                    // A fresh database reports 0 and nothing else is consulted, so UpgradeDatabase
                    // treats it as older than every step.
                    if (schemeVersion.Major == INVALID_DBVERSION)
                    {
                        return schemeVersion;
                    }

                    var version = GetConfiguration(connector, DatabaseVersionKey);
                    if (version != null)
                    {
                        // The stored text is a major number only; appending .0.0 lets Version
                        // parse it, so "1" becomes 1.0.0. A major differing from user_version
                        // throws rather than picking one.
                        Version extendedVersion = new Version(version.Value + ".0.0");
                        if (schemeVersion.Major != extendedVersion.Major)
                        {
                            throw new GlobalMetadataStoreDatabaseException(
                                string.Format(CultureInfo.InvariantCulture, "Mismatch between extended version({0}) information and user_version({1}) pragma found.",
                                extendedVersion.Major,
                                schemeVersion.Major)
                                );
                        }
                        schemeVersion = extendedVersion;
                    }

                    return schemeVersion;
                }
            }
        }

        /// <summary>
        /// Get the data store version supported by current implementation.
        /// </summary>
        /// <returns> The version with major number is the exact version. minor number can be ignored.</returns>
        private Version RequiredDataStoreSchemeVersion
        {
            get
            {
                // The highest Version in databaseVersions; First throws on an empty list.
                return this.databaseVersions.OrderByDescending((DatabaseVersion v) => {
                    return v.Version;
                }).First().Version;
            }
        }

        #endregion // private method
        #region database transform

        /// <summary>
        /// update database scheme from an older version to the latest version according to versionsToExecute.
        /// the user_version of database can indicate database scheme version.
        /// </summary>
        private void UpgradeDatabase()
        {
            // Steps strictly newer than the current version run in ascending order, each in its
            // own connector opened with StartTransaction. Example: a fresh database at 0.0 runs
            // the 1.0 step; one already at 1.0.0 runs nothing, since 1.0 is not greater than
            // 1.0.0.
            Version currentSchemeVersion = GetCurrentDataStoreSchemeVersion();

            // Get the required scheme update, from the current version to the lasted version.
            var vers = from v in databaseVersions
                        where currentSchemeVersion < v.Version
                        orderby v.Version
                        select v;

            if (!vers.Any())
            {
                return;
            }

            foreach (DatabaseVersion step in vers)
            {
                using (IDataStorageConnector connector = BeginActions(BeginActionTypes.StartTransaction))
                {
                    if (step.SetupScriptResource != null)
                    {
                        using (DbCommand cmd = connector.Connection.CreateCommand())
                        {
                            cmd.CommandText = GetSqlScriptFromResources(step.SetupScriptResource);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // NeededToCommit is set only after the script ran without throwing, just
                    // before the connector is disposed; an exception skips it.
                    connector.NeededToCommit = true;
                }

                // The custom action runs after that connector is disposed, receiving the adapter
                // itself and the step's version.
                step.CustomSetupAction.Invoke(this, step.Version);
            }

            Version expectedVersion = RequiredDataStoreSchemeVersion;
            Version updatedVersion = GetCurrentDataStoreSchemeVersion();

            // After all steps the database must report the newest step's major version and not be
            // older than it, or construction fails. Example: expected 1.0 and found 1.0.0 pass.
            if (expectedVersion.Major != updatedVersion.Major || expectedVersion > updatedVersion)
            {
                throw new GlobalMetadataStoreDatabaseException(
                    string.Format(CultureInfo.InvariantCulture, "Incompatible database version\nExpected version: {0}\nFound version: {1}",
                    expectedVersion, updatedVersion)
                    );
            }
        }
        #endregion

        #region update action

        /// <summary>
        /// Action for the first schema step: stores a new random GUID under DatabaseIdentifierKey
        /// through a connector with no actions, so each newly created database gets its own
        /// identifier.
        /// </summary>
        private static void SetupActionStoreDbId(IDataStorageAdapter adapter, Version version)
        {
            using (IDataStorageConnector connector = adapter.BeginActions(BeginActionTypes.None))
            {
                DBConfiguration config = new DBConfiguration()
                {
                    Key = DatabaseIdentifierKey,
                    Value = Guid.NewGuid().ToString(),
                };

                adapter.StoreConfiguration(connector, config);
            }
        }
        #endregion
        // Initialized OnUpgrade between difference versions.
        readonly List<DatabaseVersion> databaseVersions = new List<DatabaseVersion>() {
            new DatabaseVersion() {
                // Instance field initializers run before the constructor body, so this list is
                // ready when InitializeDatabase calls UpgradeDatabase. Each entry pairs an
                // embedded script name with the version it produces and an action run after it;
                // SetupActionStoreDbId is static, which lets the initializer refer to it.
                SetupScriptResource = "script.createtables1.sql",
                Version = new Version(dbVersion, 0),
                CustomSetupAction = SetupActionStoreDbId
            },
        };
    }
}
