using System.Collections.Generic;
using System.Linq;

namespace tomoto
{
    // One row of the Topics tab: the rank-th word of every topic, in topic order
    public class TopicRow
    {
        public List<KeyValuePair<string, double>> Words { get; }

        public TopicRow(TomotoFile.ModelResult result, int rank)
        {
            Words = result.topics.Select(t => rank < t.words.Count ? t.words[rank] : new KeyValuePair<string, double>()).ToList();
        }
    }
}
