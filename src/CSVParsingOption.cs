/*
 * Carries how to read a delimited file: its separator string, its encoding, and whether to skip a
 * header row.
 */
using System.Text;

namespace tomoto
{
    public struct CSVParsingOption
    {
        public string separator;
        public Encoding encoding;
        public bool excludeHeader;

        public CSVParsingOption(string separator, Encoding encoding, bool excludeHeader)
        {
            this.separator = separator;
            this.encoding = encoding;
            this.excludeHeader = excludeHeader;
        }
    }
}
