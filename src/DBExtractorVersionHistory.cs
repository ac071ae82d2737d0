/*
 * Pairs an extractor version number with its fixed content as raw bytes.
 */
namespace Ellemex.Framework.GlobalMetadataStore
{
    class DBExtractorVersionHistory
    {
        public byte[] FixedContent { get; set; }

        public int ExtractorVersion { get; set; }
    }
}
