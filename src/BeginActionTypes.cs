/*
 * Bit flags passed to SQLiteAdapter.BeginActions and on to the connector it creates; values
 * combine with bitwise OR, None is 0 and All sets all four single-bit flags.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Data.Common;
using Ellemex.Framework.SmmBasics.Extensions;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Framework.GlobalMetadataStore
{
    [Flags]
    internal enum BeginActionTypes
    {
        None = 0,

        StartTransaction = 0x01,
        BroadcastChanges = 0x02,
        AddListener      = 0x04,
        CommitResult     = 0x08,

        All = StartTransaction | BroadcastChanges | AddListener | CommitResult,
    }
}
