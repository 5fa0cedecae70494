/*
 * Masks a word's shape without its content: each letter becomes A or a by case, each digit becomes
 * 0, and any other character stays. The output therefore has the same length.
 */
using System.Text;

namespace TaskMining.Queue.Hashing.Utils
{
    public static class TextHashingUtils
    {
        public static string HashByFormatSafe(string word)
        {
            var hashedByFormatWord = new StringBuilder();
            foreach (var symbol in word.ToCharArray())
            {
                if (char.IsLetter(symbol))
                {
                    // Letters without upper case, such as those of caseless scripts, map to a. For
                    // example, "Ab3-x" gives "Aa0-a".
                    hashedByFormatWord.Append(char.IsUpper(symbol) ? "A" : "a");
                }
                else if (char.IsDigit(symbol))
                {
                    hashedByFormatWord.Append("0");
                }
                else
                {
                    hashedByFormatWord.Append(symbol);
                }
            }

            return hashedByFormatWord.ToString();
        }
    }
}
