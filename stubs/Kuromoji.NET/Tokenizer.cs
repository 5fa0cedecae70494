// Stand-in for the Kuromoji.NET UniDic tokenizer (Kuromoji.NET.Tokenizers.UniDic.Tokenizer), which no registry serves here.
// No dictionary: it splits Japanese text into runs of one script (kanji, hiragana, katakana, latin letters and digits,
// full-width letters and digits); other characters stand alone and white space separates.
using System.Collections.Generic;
using System.Text;

namespace Kuromoji.NET.Tokenizers.UniDic
{
    public class Tokenizer
    {
        /// <param name="dictionaryZipPath">The dictionary the real tokenizer reads; this stand-in needs none.</param>
        public Tokenizer(string dictionaryZipPath)
        {
        }

        public IEnumerable<Token> Tokenize(string text)
        {
            var surface = new StringBuilder();
            var script = Script.Other;
            foreach (var ch in text ?? string.Empty)
            {
                var chScript = GetScript(ch);
                if (surface.Length > 0 && (chScript != script || script == Script.Other))
                {
                    yield return new Token(surface.ToString());
                    surface.Clear();
                }

                if (chScript != Script.Space)
                {
                    surface.Append(ch);
                }

                script = chScript;
            }

            if (surface.Length > 0)
            {
                yield return new Token(surface.ToString());
            }
        }

        private static Script GetScript(char ch)
        {
            if (char.IsWhiteSpace(ch)) return Script.Space;
            if (ch >= '\u4E00' && ch <= '\u9FFF' || ch == '々' || ch == '〆' || ch == '〤') return Script.Kanji;
            if (ch >= '\u3041' && ch <= '\u309F') return Script.Hiragana;
            if (ch >= '\u30A0' && ch <= '\u30FF' || ch >= '\u31F0' && ch <= '\u31FF') return Script.Katakana;
            if (ch >= '\uFF10' && ch <= '\uFF19' || ch >= '\uFF21' && ch <= '\uFF3A' || ch >= '\uFF41' && ch <= '\uFF5A') return Script.FullWidth;
            if (ch < 128 && char.IsLetterOrDigit(ch)) return Script.Latin;
            return Script.Other;
        }

        private enum Script
        {
            Space,
            Kanji,
            Hiragana,
            Katakana,
            FullWidth,
            Latin,
            Other,
        }
    }

    public class Token
    {
        public Token(string surface)
        {
            Surface = surface;
        }

        public string Surface { get; }
    }
}
