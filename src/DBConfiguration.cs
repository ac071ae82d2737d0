/*
 * Key and value strings of one stored configuration entry.
 */
namespace Ellemex.Framework.GlobalMetadataStore
{
    internal class DBConfiguration
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
