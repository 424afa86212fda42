/*
 * Holds a topic model's saved state and rebuilds its results. TomotoFile is binary-serialized with
 * its parameters, labels and preprocessed documents. Per-topic word weights and per-document
 * word–topic assignments live in ModelResult, which isn't serialized and is reloaded from the
 * ".word", ".topic" and ".raw" files beside the model. Load deserializes through a binder that
 * admits only listed types, checks the id string, then reads topics before documents.
 * GenerateAutoLabels names each topic from its top words, orders adjacent pairs by how they occur
 * together in documents, and then refreshes every document's top-topic list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace tomoto
{
    [Serializable]
    public class TomotoFile
    {
        public class ModelResult
        {
            /// <summary>
            /// words holds (word, weight) pairs in file order. wordOrgForms counts, per word, each
            /// surface form seen in the raw text.
            /// </summary>
            public class Topic
            {
                public string label;
                public string Label => label;
                public List<KeyValuePair<string, double>> words = new List<KeyValuePair<string, double>>();
                public Dictionary<string, Dictionary<string, int>> wordOrgForms = new Dictionary<string, Dictionary<string, int>>();
            }
            public class Doc
            {
                /// <summary>
                /// One word of a document with its assigned topic and its start and length in the
                /// raw text, which are 0 when unknown.
                /// </summary>
                public struct WT
                {
                    public string form;
                    public int topic;
                    public int start;
                    public int length;
                    public WT(string form, int topic, int start = 0, int length = 0)
                    {
                        this.form = form;
                        this.topic = topic;
                        this.start = start;
                        this.length = length;
                    }
                }
                public string label;
                public string Label => label;
                public string[] metadata;
                public List<Tuple<int, string, double>> topTopics;
                public List<Tuple<int, string, double>> TopTopics => topTopics;
                /// <summary>
                /// Number of this document's words assigned to each topic.
                /// </summary>
                public Dictionary<int, int> topicCount = new Dictionary<int, int>();
                public List<WT> words = new List<WT>();
                public string rawText;

                /// <summary>
                /// Records a word and counts it toward its topic. When raw text, a positive length
                /// and an already loaded topic exist, it also counts the raw-text substring as an
                /// original form of that word in that topic.
                /// </summary>
                public void AddWord(string word, string topic, int start, int length, List<Topic> topics)
                {
                    int num = int.Parse(topic);
                    words.Add(new WT(word, num, start, length));
                    if (!topicCount.ContainsKey(num))
                    {
                        topicCount[num] = 0;
                    }
                    topicCount[num]++;

                    if (rawText != null && length > 0 && num < topics.Count)
                    {
                        var wordForm = rawText.Substring(start, length);
                        var wordOrgForms = topics[num].wordOrgForms;
                        if (!wordOrgForms.ContainsKey(word))
                        {
                            wordOrgForms[word] = new Dictionary<string, int>();
                        }
                        if (!wordOrgForms[word].ContainsKey(wordForm))
                        {
                            wordOrgForms[word][wordForm] = 0;
                        }
                        wordOrgForms[word][wordForm] += 1;
                    }
                }
                public void UpdateTopTopics(TomotoFile tmt)
                {
                    // Ranks topics by how many of the document's words they got, largest first.
                    // The share is count over all words, e.g. 6 of 10 words gives 0.6, and ties
                    // have no fixed order.
                    var counts = topicCount.ToList();
                    counts.Sort((pair1, pair2) => -pair1.Value.CompareTo(pair2.Value));
                    topTopics = new List<Tuple<int, string, double>>();
                    foreach (var pair in counts)
                    {
                        topTopics.Add(new Tuple<int, string, double>(pair.Key, tmt.GetTopicLabel(pair.Key), (double)pair.Value / words.Count));
                    }
                }
            }
            public List<Topic> topics = new List<Topic>();
            public List<Doc> docs = new List<Doc>();

            public void ReadDocsFromFile(string path, string rawTextPath, TomotoFile tmt)
            {
                // A missing or unreadable raw-text file is ignored; docs then have no raw text and
                // no original forms are counted.
                string[] rawTexts = null;
                try
                {
                    rawTexts = File.ReadAllLines(rawTextPath, Encoding.UTF8);
                }
                catch (Exception) { }
                using (StreamReader sr = new StreamReader(path, Encoding.UTF8))
                {
                    string line;
                    int docId = 0;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // A blank line is an empty document: its id is used up but no Doc is
                        // added, so docs positions and docIds can differ.
                        if (line.Length == 0)
                        {
                            ++docId;
                            continue;
                        }
                        var rawDoc = tmt.docsRaw?[docId];
                        var ws = line.Split(' ');
                        var doc = new Doc();
                        doc.rawText = rawTexts != null ? rawTexts[docId] : null;
                        int wid = 0;
                        foreach (var t in ws)
                        {
                            // Each token is "word/topic". The greedy group keeps earlier slashes
                            // in the word, so "a/b/3" gives word "a/b" and topic 3; tokens without
                            // a trailing number are skipped.
                            var m = Regex.Match(t, @"(.*)/([0-9]+)$");
                            if (!m.Success) continue;
                            // wid counts only accepted tokens, so the k-th accepted token takes
                            // its start and length from entry k of the raw document's content.
                            doc.AddWord(m.Groups[1].Value, m.Groups[2].Value, rawDoc != null ? rawDoc.Value.cont[wid].Item2 : 0, rawDoc != null ? rawDoc.Value.cont[wid].Item3 : 0, topics);
                            ++wid;
                        }
                        doc.UpdateTopTopics(tmt);
                        // Labels count the docs added so far, not docIds.
                        doc.label = "Doc. " + docs.Count;
                        doc.metadata = rawDoc?.mds.ToArray();
                        docs.Add(doc);
                        ++docId;
                    }
                }
            }

            public void ReadTopicsFromFile(string path, TomotoFile tmt, Func<int, int> callback = null)
            {
                using (StreamReader sr = new StreamReader(path, Encoding.UTF8))
                {
                    string line;
                    int lineCount = 0;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (callback != null)
                        {
                            // The callback gets the index of every line read, blank ones included,
                            // before any parsing.
                            callback(lineCount++);
                        }
                        line = line.Trim();
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        var ws = line.Split("\t".ToCharArray());
                        // A line without a tab starts a new topic. A "word, tab, weight" line adds
                        // to the latest topic, with the weight parsed in invariant culture.
                        if (ws.Length == 1)
                        {
                            topics.Add(new Topic() { label = tmt.GetTopicLabel(topics.Count) });
                        }
                        else
                        {
                            topics[topics.Count - 1].words.Add(new KeyValuePair<string, double>(ws[0], Double.Parse(ws[1], CultureInfo.InvariantCulture)));
                        }
                    }
                }
                foreach (var topic in topics)
                {
                    // Reports each topic's first 10 words with their weight scaled by 10000, so
                    // 0.0123 becomes 123. Each pair of distinct words is reported under one key in
                    // sorted order, so a pair is counted twice, once from each side.
                    foreach (var word1 in topic.words.Take(10))
                    {
                        App.monitor.TrackAtomicFeature("TopicResult", "FreqWord", word1.Key, (long)(word1.Value * 10000));
                        foreach (var word2 in topic.words.Take(10))
                        {
                            if (word1.Key == word2.Key) continue;
                            App.monitor.TrackAtomicFeature("TopicResult", "CoocWord", word1.Key.CompareTo(word2.Key) < 0 ? word1.Key + " " + word2.Key : word2.Key + " " + word1.Key, 1);
                        }
                    }
                }
            }
        }
        private const string TOMOTO_ID = "Tomoto 1.0";
        public string modelId = TOMOTO_ID;
        public string modelType;
        public Dictionary<string, string> modelParams = new Dictionary<string, string>();
        public Dictionary<string, Dictionary<string, float[]>> modelLabelParams = new Dictionary<string, Dictionary<string, float[]>>();
        public List<string> topicLabels = new List<string>();
        public string GetTopicLabel(int id)
        {
            // Pads topicLabels with "##n" placeholders up to id; with two labels, asking for 4
            // adds "##2", "##3" and "##4".
            while (topicLabels.Count <= id)
            {
                topicLabels.Add("##" + topicLabels.Count);
            }
            return topicLabels[id];
        }
        public List<KeyValuePair<int, float>> perpList = new List<KeyValuePair<int, float>>();
        public List<int> numTopicList = new List<int>();
        public int numDocs;
        public List<ModelResult.Topic> Topics => result.topics;
        public List<ModelResult.Doc> Docs => result.docs;

        public List<Preprocessor.PpDoc> docsRaw;

        /// <summary>
        /// Not serialized; Load rebuilds it from the files beside the model.
        /// </summary>
        [NonSerialized]
        public ModelResult result = new ModelResult();

        public TomotoFile(string modelType = null)
        {
            this.modelType = modelType;
        }

        // The types a saved model holds; Load builds no other, so a file cannot make the formatter create one
        private class SavedTypesBinder : System.Runtime.Serialization.SerializationBinder
        {
            private static readonly Type[] savedTypes = { typeof(TomotoFile), typeof(Preprocessor.PpDoc), typeof(string), typeof(int), typeof(float),
                typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>), typeof(Tuple<,,>), EqualityComparer<string>.Default.GetType().GetGenericTypeDefinition() };

            /// <summary>
            /// Arrays are checked by element type, and generic types by their definition and each
            /// type argument, so List&lt;string&gt; passes and List&lt;object&gt; does not.
            /// </summary>
            private static bool IsSaved(Type type) => type.IsArray ? IsSaved(type.GetElementType())
                : type.IsGenericType ? savedTypes.Contains(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsSaved)
                : savedTypes.Contains(type);

            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError true, an unresolvable name throws here instead of returning
                // null.
                var type = Type.GetType(typeName + ", " + assemblyName, true);
                if (!IsSaved(type)) throw new System.IO.FileFormatException();
                return type;
            }
        }

        public static TomotoFile Load(string path, Func<int, TomotoFile, int> callbackProg = null)
        {
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter() { Binder = new SavedTypesBinder() };
            using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                var tmt = (TomotoFile)bf.Deserialize(fs);
                // A file whose id string differs is rejected.
                if (tmt.modelId != TOMOTO_ID) throw new System.IO.FileFormatException();
                tmt.result = new ModelResult();
                // Topics are read first because AddWord records original forms only for topics
                // already in the list. Progress goes to the callback together with the loaded
                // object, and a null callback yields 0.
                tmt.result.ReadTopicsFromFile(path + ".word", tmt, (int i) => callbackProg?.Invoke(i, tmt) ?? 0);
                tmt.result.ReadDocsFromFile(path + ".topic", path + ".raw", tmt);
                return tmt;
            }
        }

        private int TestAdjacencyTopicWord(int id, string a, string b)
        {
            // Looks only at words assigned to topic id and compares how often a comes within three
            // positions before b with how often b comes before a. Returns -1 when a tends to lead,
            // 1 when b leads, and 0 otherwise, with a margin of a tenth of the occurrences
            // counted.
            int score = 0, cntValid = 0, cntDocs = 0;
            foreach (var doc in result.docs)
            {
                // Starting at -4 means an unseen word never looks adjacent: with posA at -4, posB
                // would need to be at most -1.
                int posA = -4, posB = -4;
                int v = 0;
                // Positions are indexes among all the document's words, so words of other topics
                // between a and b add to the distance.
                foreach (var p in doc.words.Select((Value, Index) => new { Value, Index }))
                {
                    if (p.Value.topic == id)
                    {
                        if (p.Value.form == a)
                        {
                            posA = p.Index;
                        }
                        else if (p.Value.form == b)
                        {
                            posB = p.Index;
                        }
                        else continue;

                        if (posA < posB && posB <= posA + 3)
                        {
                            --score;
                        }
                        else if (posB < posA && posA <= posB + 3)
                        {
                            ++score;
                        }
                        v = 1;
                        ++cntValid;
                    }
                }
                cntDocs += v;
                // Stops once there are at least 300 occurrences across at least 20 documents that
                // contain either word.
                if (cntValid >= 300 && cntDocs >= 20) break;
            }
            // With no occurrences, score 0 meets the threshold 0 and the result is 1.
            if (score >= cntValid * 0.1)
            {
                return 1;
            }
            else if (score <= -cntValid * 0.1)
            {
                return -1;
            }
            else return 0;
        }

        private string MakeLabelText(int id, List<string> cands)
        {
            // Joins candidate words into a label, pairing words found adjacent and writing each in
            // its most frequent original form.
            var topic = Topics[id];

            string xformOrg(string w)
            {
                if (!topic.wordOrgForms.ContainsKey(w))
                {
                    return w;
                }
                // Picks the surface form counted most often for this word in this topic. An empty
                // count table gives a null key, and the word itself is used.
                var r = topic.wordOrgForms[w].OrderByDescending(t => t.Value).FirstOrDefault().Key;
                if (r == null) return w;
                else return r;
            }

            var label = "";
            if (cands.Count == 1) return xformOrg(cands[0]);
            var cand_idx = new List<int>(cands.Count);
            for (int i = 0; i < cands.Count; i++)
            {
                cand_idx.Add(i);
            }
            while (cand_idx.Count > 0)
            {
                if (cand_idx.Count == 1)
                {
                    label += ", " + xformOrg(cands[cand_idx[0]]);
                    break;
                }
                var mark_a = -1;
                var mark_b = -1;
                // The first remaining candidate is tested against each other one, and the last
                // nonzero result decides the pair and its order.
                for (int i = 1; i < cand_idx.Count; i++)
                {
                    var res = TestAdjacencyTopicWord(id, cands[cand_idx[0]], cands[cand_idx[i]]);
                    if (res < 0)
                    {
                        mark_a = cand_idx[0];
                        mark_b = cand_idx[i];
                    }
                    else if (res > 0)
                    {
                        mark_a = cand_idx[i];
                        mark_b = cand_idx[0];
                    }
                }
                // For [x, y, z], with x–y neutral and x–z giving -1, this yields "x z" and then y
                // alone, so the label is "x z, y".
                if (mark_a < 0)
                {
                    label += ", " + xformOrg(cands[cand_idx[0]]);
                    cand_idx.RemoveAt(0);
                }
                else
                {
                    label += ", " + xformOrg(cands[mark_a]) + " " + xformOrg(cands[mark_b]);
                    cand_idx.Remove(mark_a);
                    cand_idx.Remove(mark_b);
                }
            }
            // Drops the leading ", ".
            return label.Substring(2);
        }

        // Automatic Labeler
        private string MakeAutoLabel(int id)
        {
            // Other topics still tied with this one, meaning their words at every rank so far
            // match this topic's.
            var another_ids = new HashSet<int>();
            for (int i = 0; i < Topics.Count; ++i)
            {
                if (i != id) another_ids.Add(i);
            }
            var top_words = new List<string>();
            var topic = Topics[id];
            for (int i = 0; i < 4; ++i)
            {
                var removes = new HashSet<int>();
                var t1 = topic.words[i];
                var max = id;
                // At rank i, topics with a different word drop out. Among those with the same
                // word, max ends on the one with the highest weight, or stays on this topic when
                // it is highest or tied.
                foreach (var another_id in another_ids)
                {
                    if (Topics[another_id].words[i].Key != t1.Key)
                    {
                        removes.Add(another_id);
                    }
                    else if (Topics[another_id].words[i].Value > Topics[max].words[i].Value) max = another_id;
                }
                top_words.Add(t1.Key);
                if (max == id)
                {
                    // When this topic leads, it stops once the next word weighs less than 0.67 of
                    // its top word (top 0.1, next 0.05 < 0.067) or after three words. Otherwise it
                    // keeps adding words, up to four.
                    if (topic.words[0].Value * 0.67 > topic.words[i + 1].Value || i >= 2) break;
                }
                another_ids.RemoveWhere(r => removes.Contains(r));
            }
            return "#" + id + " " + MakeLabelText(id, top_words);
        }
        public void GenerateAutoLabels()
        {
            topicLabels.Clear();
            for (int i = 0; i < Topics.Count; ++i)
            {
                // Sets both the topic's label and topicLabels. Docs are refreshed afterwards
                // because their top-topic entries hold label strings.
                topicLabels.Add((Topics[i].label = MakeAutoLabel(i)));
            }
            UpdateTopTopicsInDocs();
        }

        public void UpdateParamFromResult(string path)
        {
            using (StreamReader sr = new StreamReader(path, Encoding.UTF8))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    // Two fields set a model parameter. Three or more store the remaining fields
                    // as invariant-culture floats under the first two fields as keys, and
                    // one-field lines are skipped.
                    var ws = line.Split('\t');
                    if (ws.Length <= 1) continue;
                    if (ws.Length == 2)
                    {
                        modelParams[ws[0]] = ws[1];
                    }
                    else
                    {
                        if (!modelLabelParams.ContainsKey(ws[0]))
                        {
                            modelLabelParams[ws[0]] = new Dictionary<string, float[]>();
                        }
                        modelLabelParams[ws[0]][ws[1]] = ws.Skip(2).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    }
                }
            }
        }

        public void UpdateTopTopicsInDocs()
        {
            foreach (var doc in Docs)
            {
                doc.UpdateTopTopics(this);
            }
        }

        public void Save(string path)
        {
            // Writes only the serializable fields; topic and document results stay in the files
            // that Load reads.
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Create))
            {
                bf.Serialize(fs, this);
            }
        }
    }
}
