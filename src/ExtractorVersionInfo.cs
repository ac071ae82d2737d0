/*
 * Pairs an extractor version with a map from strings to sets of property keys; the map is created
 * once and handed out by reference.
 */
using Ellemex.Framework.SmmContracts;
using System;
using System.Collections.Generic;

namespace Ellemex.Framework.GlobalMetadataStore
{
    internal class ExtractorVersionInfo
    {
        public int Version { get; set; }

        private Dictionary<string, HashSet<IPropertyKey>> fixedContent =
            new Dictionary<string, HashSet<IPropertyKey>>();
        public Dictionary<string, HashSet<IPropertyKey>> FixedContent => fixedContent;
    }
}
