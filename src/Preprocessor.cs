/*
 * Reads a delimited file record by record and joins each record's Contents columns into one line
 * of the .raw file. It tokenizes that line with the English rules here, or with
 * KoreaPreprocessor's for Korean, and drops sentence markers and stopwords. It keeps each token's
 * offset and length in that raw line, and its metadata as one joined string per type. When asked,
 * it also counts document frequencies so that FindNewStopwords can suggest words and Refilter can
 * drop them. These run after Preprocess and before WriteToPp, which writes the .pp file the
 * trainer reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace tomoto
{
    // Turns raw text into the tokens of each document; the base class holds the English rules
    public class Preprocessor
    {
        [Serializable]
        public struct PpDoc
        {
            // token, start and length in the document's line of the .raw file
            public List<Tuple<string, int, int>> cont;
            /// <summary>
            /// One joined string per metadata type, in ascending type key, as Preprocess fills it.
            /// </summary>
            public List<string> mds;
        }

        /// <summary>
        /// Splitting on CR and LF separately leaves empty entries where lines end in CRLF; tokens
        /// are never empty, so those entries never match.
        /// </summary>
        protected HashSet<string> englishStopwords = new HashSet<string>(tomoto.Stopwords.English.Split('\r', '\n'));
        /// <summary>
        /// A word may carry inner apostrophes, or a token may be a run of . ? !, so "It's fine!!"
        /// gives "It's", "fine" and "!!"; commas and other symbols give no token.
        /// </summary>
        protected Regex rgxToken = new Regex(@"\w+(?:'\w+)*|[.?!]+");
        protected List<PpDoc> docs = new List<PpDoc>();
        // number of documents holding each word, counted only when stopwords are to be suggested
        protected Dictionary<string, int> docFreqs = new Dictionary<string, int>();

        // ppItems: input path, its parsing options and its columns by type (0: Contents, n: Metadata n)
        public static Preprocessor Preprocess(Tuple<string, CSVParsingOption, Dictionary<int, List<int>>> ppItems, string ppLang, string rawPath, bool suggest, Func<float, int, int> progress)
        {
            // Only the exact value "Korean" picks the Korean rules; any other language falls back
            // to English.
            var pp = ppLang == "Korean" ? new KoreaPreprocessor() : new Preprocessor();
            var options = ppItems.Item2;
            var typeColumns = ppItems.Item3;
            // The input is decoded with the chosen encoding, but .raw is always overwritten
            // (append false) as UTF-8.
            using (var reader = new StreamReader(ppItems.Item1, options.encoding))
            using (var parser = new TextFieldParser(reader))
            using (var raw = new StreamWriter(rawPath, false, Encoding.UTF8))
            {
                parser.TextFieldType = FieldType.Delimited;
                // TextFieldParser honours quoted fields, so a newline inside quotes stays within
                // one field instead of starting a new record.
                parser.SetDelimiters(options.separator);
                if (options.excludeHeader)
                {
                    parser.ReadFields();
                }
                while (!parser.EndOfData)
                {
                    var fields = parser.ReadFields();
                    // Columns past the record's field count are skipped rather than throwing: with
                    // columns {0, 3} and a two-field row, only field 0 is joined.
                    Func<List<int>, string> join = cols => string.Join(" ", cols.Where(c => c < fields.Length).Select(c => fields[c]));
                    // typeColumns must hold key 0, or the indexer throws. Line breaks become
                    // spaces so that each document is exactly one .raw line, the line that the
                    // token offsets are measured in.
                    var text = join(typeColumns[0]).Replace('\r', ' ').Replace('\n', ' ');
                    raw.WriteLine(text);
                    var doc = new PpDoc
                    {
                        cont = pp.Tokenize(text).Where(t => !pp.IsSentenceMarker(t.Item1) && !pp.IsStopword(t.Item1)).ToList(),
                        mds = typeColumns.Where(kv => kv.Key > 0).OrderBy(kv => kv.Key).Select(kv => join(kv.Value)).ToList()
                    };
                    pp.docs.Add(doc);
                    if (suggest)
                    {
                        // Distinct makes this a document frequency: "dogs dogs" adds 1. It counts
                        // after stopword filtering, so listed stopwords are never suggested again.
                        foreach (var word in doc.cont.Select(t => t.Item1).Distinct())
                        {
                            pp.docFreqs[word] = (pp.docFreqs.TryGetValue(word, out int count) ? count : 0) + 1;
                        }
                    }
                    // Progress is reported every 100 documents as stream bytes read out of total
                    // length; the callback's return value is ignored.
                    if (pp.docs.Count % 100 == 0)
                    {
                        progress(reader.BaseStream.Position, (int)reader.BaseStream.Length);
                    }
                }
            }
            return pp;
        }

        protected virtual bool IsSentenceMarker(string word)
        {
            // True for tokens made only of . ? !, which are the regex's second alternative.
            return word.Trim('.', '?', '!').Length == 0;
        }

        protected virtual bool IsStopword(string word)
        {
            // The lookup is case-sensitive; Tokenize has already lowercased the word.
            return englishStopwords.Contains(word);
        }

        /// <summary>
        /// startPos is added to each match index; Preprocess passes none, so offsets count from the
        /// start of the raw line.
        /// </summary>
        protected virtual List<Tuple<string, int, int>> Tokenize(string text, int startPos = 0)
        {
            // Only the form is lowercased; index and length come from the original text, so
            // Substring on the raw line returns the original casing.
            return rgxToken.Matches(text).Cast<Match>().Select(m => new Tuple<string, int, int>(m.Value.ToLowerInvariant(), m.Index + startPos, m.Length)).ToList();
        }

        // One line per document: each metadata value followed by a tab, then the tokens
        public void WriteToPp(string path)
        {
            // A tab follows every metadata value, so the tokens are always the last tab-separated
            // field: mds ["pets"] with tokens cat, sat gives "pets\tcat sat", and no metadata
            // gives no tab.
            File.WriteAllLines(path, docs.Select(d => string.Concat(d.mds.Select(m => m + "\t")) + string.Join(" ", d.cont.Select(t => t.Item1))), Encoding.UTF8);
        }

        public List<PpDoc> GetDocs()
        {
            // Returns the live list, so later Refilter changes are visible through it.
            return docs;
        }

        // Words found in at least the given share of documents, most common first
        public List<string> FindNewStopwords(float ratio)
        {
            // The threshold is ratio times the document count; with 4 documents and 0.5, a word
            // must appear in at least 2. The list is empty unless Preprocess ran with suggest.
            return docFreqs.Where(kv => kv.Value >= ratio * docs.Count).OrderByDescending(kv => kv.Value).Select(kv => kv.Key).ToList();
        }

        public void Refilter(IEnumerable<string> words)
        {
            var removes = new HashSet<string>(words);
            foreach (var doc in docs)
            {
                // doc is a copy of the struct, but cont refers to the same list, so the stored
                // documents lose the words. docFreqs is not updated, so FindNewStopwords can still
                // list removed words.
                doc.cont.RemoveAll(t => removes.Contains(t.Item1));
            }
        }
    }
}
