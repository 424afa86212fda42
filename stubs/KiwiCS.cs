// Plain stand-in for the Korean morphological analyser that KoreaPreprocessor builds: no model is
// loaded; text is split by character class (Hangul run NNG, Latin SL, digits SN, ".?!" SF, other SW)
// and each piece keeps its offset and length in the given text.
namespace KiwiCS
{
    public enum Option { }

    public enum ModelType { SBG }

    public enum Match { AllWithNormalizing }

    public struct Token
    {
        public string form;
        public string tag;
        public int chrPosition;
        public int length;
    }

    public struct Result
    {
        public Token[] morphs;
    }

    public class KiwiBuilder
    {
        public KiwiBuilder(string modelPath, Option option = 0, ModelType modelType = ModelType.SBG)
        {
        }

        public Kiwi Build()
        {
            return new Kiwi();
        }
    }

    public class Kiwi
    {
        static string TagOf(char c)
        {
            if (char.IsWhiteSpace(c)) return null;
            if ((c >= '\uAC00' && c <= '\uD7A3') || (c >= '\u1100' && c <= '\u11FF') || (c >= '\u3130' && c <= '\u318F')) return "NNG";
            if (char.IsDigit(c)) return "SN";
            if (c < '\u0250' && char.IsLetter(c)) return "SL";
            if (c == '.' || c == '?' || c == '!') return "SF";
            return "SW";
        }

        public Result[] Analyze(string text, int topN, Match matchOptions)
        {
            var morphs = new System.Collections.Generic.List<Token>();
            for (int i = 0; i < text.Length;)
            {
                var tag = TagOf(text[i]);
                int end = i + 1;
                while (end < text.Length && TagOf(text[end]) == tag) ++end;
                if (tag != null)
                {
                    morphs.Add(new Token { form = text.Substring(i, end - i), tag = tag, chrPosition = i, length = end - i });
                }
                i = end;
            }
            return new[] { new Result { morphs = morphs.ToArray() } };
        }
    }
}
