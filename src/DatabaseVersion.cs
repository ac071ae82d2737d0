using System;

namespace Ellemex.Framework.GlobalMetadataStore
{
    #region Version

    /// <summary>
    /// Database version with the way to up to this version.
    /// </summary>
    struct DatabaseVersion
    {
        #region Members

        /// <summary>
        /// Name of an embedded SQL script that moves the database to Version; used when no custom
        /// action is given.
        /// </summary>
        internal string SetupScriptResource;

        /// The database version after execute SetupScriptResource or CustomSetupAction.
        internal Version Version;

        /// The setup action which can't by indicated only by SQL script.
        internal Action<IDataStorageAdapter, Version> CustomSetupAction;

        #endregion
    }

    #endregion
}
