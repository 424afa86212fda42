/*
 * Builds topic results and model files by hand, in the layouts the trainer writes, then saves and
 * reloads them through TomotoFile. The tests check the TopicRow ranks, the parsed parameters and
 * per-value alpha, the topic words, the auto labels, the per-document topic counts and the raw
 * offsets. They also check that Load answers with FileFormatException for a file of another format
 * or type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace tomoto
{
    public class TomotoFileTests
    {
        static KeyValuePair<string, double> Word(string word, double weight)
        {
            return new KeyValuePair<string, double>(word, weight);
        }

        /// <summary>
        /// Builds a document with one metadata value and (word, start, length) tokens.
        /// </summary>
        static Preprocessor.PpDoc Doc(string metadata, params Tuple<string, int, int>[] tokens)
        {
            return new Preprocessor.PpDoc { cont = tokens.ToList(), mds = new List<string> { metadata } };
        }

        [Fact]
        public void TopicRowHoldsTheRankthWordOfEveryTopic()
        {
            var result = new TomotoFile.ModelResult();
            // words = { ... } adds to the list the Topic already holds, so it must not be null.
            result.topics.Add(new TomotoFile.ModelResult.Topic { words = { Word("a", 0.5), Word("b", 0.3) } });
            result.topics.Add(new TomotoFile.ModelResult.Topic { words = { Word("c", 0.9) } });

            Assert.Equal(new[] { Word("a", 0.5), Word("c", 0.9) }, new TopicRow(result, 0).Words);
            // The second topic has only one word, so rank 1 yields the default pair, a null word
            // with weight 0.
            Assert.Equal(new[] { Word("b", 0.3), new KeyValuePair<string, double>() }, new TopicRow(result, 1).Words);
        }

        [Fact]
        public void OpenReadsTrainerOutputWithLabelsMetadataAndRawForms()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path + ".word", "Topic #0\napple\t0.4\nbanana\t0.3\ncherry\t0.1\ndate\t0.1\nelder\t0.1\n"
                + "Topic #1\ncar\t0.5\nbus\t0.2\ntrain\t0.1\nplane\t0.1\nship\t0.1\n");
            // the second document has no tokens, so its .topic line is empty
            File.WriteAllText(path + ".topic", "apple/0 banana/0 car/1\n\ncar/1 bus/1\n");
            File.WriteAllText(path + ".raw", "Apple banana and the car.\nThe end.\nA car, a bus.\n");
            File.WriteAllText(path + ".param", "model\tdmr\nk\t2\nalpha\tfruit\t0.15\t0.05\nalpha\tvehicle\t0.02\t0.18\n");
            var tmt = new TomotoFile("dmr");
            // The offsets index the raw lines: "car" starts at 21 in "Apple banana and the car.",
            // and "bus" at 9 in "A car, a bus.".
            tmt.docsRaw = new List<Preprocessor.PpDoc>
            {
                Doc("fruit", Tuple.Create("apple", 0, 5), Tuple.Create("banana", 6, 6), Tuple.Create("car", 21, 3)),
                Doc("none"),
                Doc("vehicle", Tuple.Create("car", 2, 3), Tuple.Create("bus", 9, 3)),
            };
            // the trainer writes its numbers in invariant culture, whatever the user's locale
            var culture = Thread.CurrentThread.CurrentCulture;
            // In de-DE "." is not the decimal separator, so reading "0.15" by the current culture
            // would not give 0.15; this catches culture-dependent parsing.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            TomotoFile loaded;
            try
            {
                tmt.UpdateParamFromResult(path + ".param");
                tmt.Save(path);

                loaded = TomotoFile.Load(path);
            }
            finally
            {
                // Restored in finally so that later tests on this thread see the original culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            loaded.GenerateAutoLabels();

            Assert.Equal("2", loaded.modelParams["k"]);
            Assert.Equal(new[] { 0.02f, 0.18f }, loaded.modelLabelParams["alpha"]["vehicle"]);
            Assert.Equal(Word("bus", 0.2), loaded.Topics[1].words[1]);
            // "apple" and "banana" stand side by side in topic 0, and "apple" keeps its raw form
            Assert.Equal(new[] { "#0 Apple banana", "#1 car" }, loaded.Topics.Select(t => t.label));
            // Three documents went in, but the token-less second one is not among Docs, so the
            // "vehicle" document becomes index 1.
            Assert.Equal(2, loaded.Docs.Count);
            // The first .topic line, apple/0 banana/0 car/1, gives topic 0 twice and topic 1 once.
            Assert.Equal(new Dictionary<int, int> { { 0, 2 }, { 1, 1 } }, loaded.Docs[0].topicCount);
            // Topic 0 holds 2 of the document's 3 tokens, hence a share of 2/3.
            Assert.Equal(Tuple.Create(0, "#0 Apple banana", 2.0 / 3), loaded.Docs[0].TopTopics[0]);
            Assert.Equal(new[] { "vehicle" }, loaded.Docs[1].metadata);
            // The start of "bus" comes from docsRaw's offset 9, not from the .topic file.
            Assert.Equal(9, loaded.Docs[1].words[1].start);
        }

        [Fact]
        public void OpenRejectsAFileOfAnotherFormat()
        {
            var path = Path.GetTempFileName();
            // The same save path, but a modelId that Load does not accept.
            new TomotoFile("lda") { modelId = "Other 0.1" }.Save(path);
            Assert.Throws<FileFormatException>(() => TomotoFile.Load(path));

            // a type that no model holds is refused before it is built
            using (var fs = new FileStream(path, FileMode.Create))
            {
                // Overwrites the file with a serialized Version, a type that is not a model.
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(fs, new Version(1, 0));
            }
            Assert.Throws<FileFormatException>(() => TomotoFile.Load(path));
        }
    }
}
