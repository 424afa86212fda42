/*
 * Korean preprocessor built on the Kiwi morphological analyzer. Tokenize turns text into
 * "form/tag" tokens with character offsets shifted by startPos, and IsSentenceMarker flags tokens
 * tagged SF. IsStopword drops listed stopwords and any token whose tag is outside the kept set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace tomoto
{
    public class KoreaPreprocessor : Preprocessor
    {
        protected KiwiCS.Kiwi kiwi;
        /// <summary>
        /// The resource text is split on both CR and LF, so either line ending works; blank entries
        /// end up in the set too.
        /// </summary>
        protected HashSet<string> stopwords = new HashSet<string>(tomoto.Stopwords.Korean.Split('\r', '\n'));
        /// <summary>
        /// Matches only the tag after the last slash; e.g. "x/NNG" is kept, while a token tagged EC
        /// fails and counts as a stopword.
        /// </summary>
        protected Regex rgxPos = new Regex(@"/(V[VA]|NR|NP|NN[PG]|SL|SN|XR|XPN|XSN)$");

        public KoreaPreprocessor()
        {
            kiwi = new KiwiCS.KiwiBuilder("core/kiwi/model", option: (KiwiCS.Option)7, modelType: KiwiCS.ModelType.SBG).Build();
        }

        protected override bool IsSentenceMarker(string word)
        {
            return word.EndsWith("/SF");
        }

        protected override bool IsStopword(string word)
        {
            if (stopwords.Contains(word))
            {
                return true;
            }
            return !rgxPos.IsMatch(word);
        }

        protected override List<Tuple<string, int, int>> Tokenize(string text, int startPos = 0)
        {
            List<Tuple<string, int, int>> morphs = new List<Tuple<string, int, int>>();
            // Asks for a single analysis and uses the best one, index 0.
            foreach (var morph in kiwi.Analyze(text, 1, KiwiCS.Match.AllWithNormalizing)[0].morphs)
            {
                morphs.Add(new Tuple<string, int, int>(morph.form + "/" + morph.tag, (int)morph.chrPosition + startPos, (int)morph.length));
            }
            return morphs;
        }
    }
}
