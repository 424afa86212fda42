/*
 * Each test writes a CSV beside a temporary path and runs Preprocess on it, with the .raw file
 * written beside the same path. One test checks the .raw and .pp lines and that every kept token's
 * offset points back into its raw line. Another runs Korean text through the Korean rules. A third
 * suggests stopwords, refilters and rewrites the .pp file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace tomoto
{
    public class PreprocessorTests
    {
        /// <summary>
        /// The progress callback returns a dummy 0, which Preprocess ignores.
        /// </summary>
        static Preprocessor Preprocess(string path, string csv, string lang, CSVParsingOption options, Dictionary<int, List<int>> typeColumns, bool suggest)
        {
            File.WriteAllText(path + ".csv", csv, Encoding.UTF8);
            return Preprocessor.Preprocess(Tuple.Create(path + ".csv", options, typeColumns), lang, path + ".raw", suggest, (done, total) => 0);
        }

        /// <summary>
        /// Contents from column 0 and no metadata, so .pp lines carry no tab.
        /// </summary>
        static readonly Dictionary<int, List<int>> ContentsOnly = new Dictionary<int, List<int>> { { 0, new List<int> { 0 } } };

        [Fact]
        public void EnglishCsvGivesRawLinesPpLinesAndOffsets()
        {
            var path = Path.GetTempFileName();
            // The header row is skipped. The quoted first field spans a newline but stays one
            // record, and Preprocess turns that newline into a space, giving the first raw line.
            var csv = "text;category\n\"The Cat sat on the mat.\nIt was happy!\";pets\nDogs, dogs and cats;pets\nStocks rose today;money\n";
            var typeColumns = new Dictionary<int, List<int>> { { 0, new List<int> { 0 } }, { 1, new List<int> { 1 } } };
            var pp = Preprocess(path, csv, "English", new CSVParsingOption(";", Encoding.UTF8, true), typeColumns, false);
            pp.WriteToPp(path + ".pp");

            var raw = File.ReadAllLines(path + ".raw", Encoding.UTF8);
            Assert.Equal(new[] { "The Cat sat on the mat. It was happy!", "Dogs, dogs and cats", "Stocks rose today" }, raw);
            // The expected lines assume the English list drops the, on, it and was; "Dogs, dogs"
            // keeps both tokens lowercased, and the comma yields none.
            Assert.Equal(new[] { "pets\tcat sat mat happy", "pets\tdogs dogs cats", "money\tstocks rose today" }, File.ReadAllLines(path + ".pp", Encoding.UTF8));
            var docs = pp.GetDocs();
            for (int d = 0; d < docs.Count; ++d)
            {
                foreach (var t in docs[d].cont)
                {
                    // For example, "cat" sits at index 4 with length 3 in "The Cat sat ...", and
                    // its raw substring "Cat" lowercases back to the token.
                    Assert.Equal(t.Item1, raw[d].Substring(t.Item2, t.Item3).ToLowerInvariant());
                }
            }
        }

        [Fact]
        public void KoreanCsvKeepsOnlyAdmittedTagsWithoutStopwords()
        {
            var path = Path.GetTempFileName();
            var pp = Preprocess(path, "학교에서 때 ABC 123개를 샀다. @@ 정말!\n", "Korean", new CSVParsingOption(",", Encoding.UTF8, false), ContentsOnly, false);

            var doc = pp.GetDocs().Single();
            // The expected tokens are form/tag pairs, and the "@@" piece, the sentence-end marks
            // and "때" are absent.
            Assert.Equal(new[] { "학교에서/NNG", "ABC/SL", "123/SN", "개를/NNG", "샀다/NNG", "정말/NNG" }, doc.cont.Select(t => t.Item1));
            var raw = File.ReadAllLines(path + ".raw", Encoding.UTF8).Single();
            foreach (var t in doc.cont)
            {
                // Only the form before '/' is compared, and without lowercasing.
                Assert.Equal(t.Item1.Split('/')[0], raw.Substring(t.Item2, t.Item3));
            }
        }

        [Fact]
        public void SuggestedStopwordsAreRefilteredFromDocsAndPp()
        {
            var path = Path.GetTempFileName();
            var csv = "common shared alpha\ncommon shared beta\ncommon gamma\ndelta\n";
            var pp = Preprocess(path, csv, "English", new CSVParsingOption(",", Encoding.UTF8, false), ContentsOnly, true);

            // Over 4 documents with ratio 0.5, a word needs at least 2: common (3) and shared (2)
            // qualify, ordered by count; alpha, beta, gamma and delta (1 each) do not.
            var stopwords = pp.FindNewStopwords(0.5f);
            Assert.Equal(new[] { "common", "shared" }, stopwords);
            pp.Refilter(stopwords);
            Assert.DoesNotContain(pp.GetDocs().SelectMany(d => d.cont), t => stopwords.Contains(t.Item1));
            pp.WriteToPp(path + ".pp");
            // Each document keeps one word, and with no metadata each line is just that word.
            Assert.Equal(new[] { "alpha", "beta", "gamma", "delta" }, File.ReadAllLines(path + ".pp", Encoding.UTF8));
        }
    }
}
