// Plain stand-in for the topic-model training program that MainWindow runs from core/: a collapsed
// Gibbs sampler over a .pp file for lda, dmr (one alpha vector per value of the first metadata field)
// and hdp (lda started with K topics that reports how many of them hold words). It writes
// OUTPUT.word, OUTPUT.topic and OUTPUT.param.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace trainer
{
    static class Program
    {
        const double Alpha = 0.1, Eta = 0.01;

        static string Num(double v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        static int Main(string[] args)
        {
            var opts = new Dictionary<string, string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                opts[args[i]] = args[i + 1];
            }
            string model = args.Length > 0 ? args[0] : null, input, output, k, n;
            int K = 0, iters = 0;
            if (!new[] { "lda", "dmr", "hdp" }.Contains(model) || !opts.TryGetValue("-i", out input) || !opts.TryGetValue("-o", out output)
                || !opts.TryGetValue("-k", out k) || !int.TryParse(k, out K) || K <= 0
                || !opts.TryGetValue("-n", out n) || !int.TryParse(n, out iters) || iters <= 0)
            {
                Console.Error.WriteLine("usage: trainer lda|dmr|hdp -k TOPICS -n ITERATIONS -i INPUT -o OUTPUT");
                return 1;
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(input, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            // a line's fields before the last are metadata, the last holds the tokens
            var vocab = new Dictionary<string, int>();
            var words = new List<string>();
            var groupIds = new Dictionary<string, int>();
            int D = lines.Length;
            var docs = new int[D][];
            var group = new int[D];
            for (int d = 0; d < D; ++d)
            {
                var fields = lines[d].Split('\t');
                var key = model == "dmr" && fields.Length > 1 ? fields[0] : "";
                if (!groupIds.ContainsKey(key)) groupIds[key] = groupIds.Count;
                group[d] = groupIds[key];
                docs[d] = fields[fields.Length - 1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t =>
                {
                    if (!vocab.ContainsKey(t))
                    {
                        vocab[t] = words.Count;
                        words.Add(t);
                    }
                    return vocab[t];
                }).ToArray();
            }
            int V = words.Count, N = docs.Sum(doc => doc.Length);
            if (N == 0)
            {
                Console.Error.WriteLine("no tokens in " + input);
                return 1;
            }

            var alpha = groupIds.Select(g => Enumerable.Repeat(Alpha, K).ToArray()).ToArray();
            var rnd = new Random();
            var z = new int[D][];
            var nDK = new int[D, K];
            var nKW = new int[K, V];
            var nK = new int[K];
            for (int d = 0; d < D; ++d)
            {
                z[d] = docs[d].Select(w => rnd.Next(K)).ToArray();
                for (int i = 0; i < docs[d].Length; ++i)
                {
                    nDK[d, z[d][i]]++;
                    nKW[z[d][i], docs[d][i]]++;
                    nK[z[d][i]]++;
                }
            }

            // probability of word w in topic t
            double Phi(int t, int w) => (nKW[t, w] + Eta) / (nK[t] + V * Eta);
            var p = new double[K];
            for (int it = 1; it <= iters; ++it)
            {
                for (int d = 0; d < D; ++d)
                {
                    var a = alpha[group[d]];
                    for (int i = 0; i < docs[d].Length; ++i)
                    {
                        int w = docs[d][i], t = z[d][i];
                        nDK[d, t]--; nKW[t, w]--; nK[t]--;
                        double sum = 0;
                        for (t = 0; t < K; ++t)
                        {
                            sum += p[t] = (nDK[d, t] + a[t]) * Phi(t, w);
                        }
                        double u = rnd.NextDouble() * sum;
                        t = 0;
                        while (t < K - 1 && (u -= p[t]) > 0) ++t;
                        z[d][i] = t;
                        nDK[d, t]++; nKW[t, w]++; nK[t]++;
                    }
                }
                if (it % 10 != 0 && it != iters) continue;

                if (model == "dmr")
                {
                    // each value's alpha follows the topic counts of its documents, keeping the sum K * Alpha
                    var counts = new double[alpha.Length, K];
                    for (int d = 0; d < D; ++d)
                    {
                        for (int t = 0; t < K; ++t) counts[group[d], t] += nDK[d, t];
                    }
                    for (int g = 0; g < alpha.Length; ++g)
                    {
                        double total = Enumerable.Range(0, K).Sum(t => counts[g, t]);
                        for (int t = 0; t < K; ++t) alpha[g][t] = K * Alpha * (counts[g, t] + Alpha) / (total + K * Alpha);
                    }
                }
                double logLikelihood = 0;
                for (int d = 0; d < D; ++d)
                {
                    var a = alpha[group[d]];
                    double aSum = a.Sum();
                    foreach (var w in docs[d])
                    {
                        double pw = 0;
                        for (int t = 0; t < K; ++t)
                        {
                            pw += (nDK[d, t] + a[t]) / (docs[d].Length + aSum) * Phi(t, w);
                        }
                        logLikelihood += Math.Log(pw);
                    }
                }
                Console.WriteLine("({0}) Perp : {1}", it, Num(Math.Exp(-logLikelihood / N)));
                // Topics never grow past K here, unlike an HDP sampler, which can open new ones.
                if (model == "hdp") Console.WriteLine("Topics : {0}", nK.Count(c => c > 0));
            }

            File.WriteAllLines(output + ".word", Enumerable.Range(0, K).SelectMany(t => new[] { "Topic #" + t }.Concat(
                Enumerable.Range(0, V).OrderByDescending(w => nKW[t, w]).Take(100).Select(w => words[w] + "\t" + Num(Phi(t, w))))), Encoding.UTF8);
            File.WriteAllLines(output + ".topic", Enumerable.Range(0, D).Select(d => string.Join(" ", docs[d].Select((w, i) => words[w] + "/" + z[d][i]))), Encoding.UTF8);
            var param = new List<string> { "model\t" + model, "k\t" + K, "alpha\t" + Num(Alpha), "eta\t" + Num(Eta), "iterations\t" + iters };
            if (model == "dmr")
            {
                param.AddRange(groupIds.Select(g => "alpha\t" + g.Key + "\t" + string.Join("\t", alpha[g.Value].Select(Num))));
            }
            File.WriteAllLines(output + ".param", param, Encoding.UTF8);
            return 0;
        }
    }
}
