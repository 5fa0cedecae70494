using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UiPath.TaskMining.Data.Csv
{
    /// <summary>
    /// Simple implementation of a `CsvReader` using `TextReader`
    /// </summary>
    public class CsvReader
    {
        /// <summary>
        /// Each match starts at the line start or a comma, and quoted text is tried first, so
        /// commas inside quotes stay in one token.
        /// </summary>
        static readonly Regex CsvSplit = new Regex("(?:^|,)(\"(?:[^\"]+|\"\")*\"|[^,]*)", RegexOptions.Compiled);        // Regex that understands comma delimeter and " in tokens

        readonly TextReader _reader;

        /// <summary>
        /// Constructor that takes a stream
        /// </summary>
        /// <param name="stream">Stream to read</param>
        public CsvReader(Stream stream) : this(stream, Encoding.UTF8)
        {
        }

        /// <summary>
        /// Constructor that takes a stream and an encoding
        /// </summary>
        /// <param name="stream">Stream to read</param>
        /// <param name="encoding">Encoding to use</param>
        public CsvReader(Stream stream, Encoding encoding) => 
            _reader = new StreamReader(stream, encoding);

        /// <summary>
        /// Constructor that takes a text reader
        /// </summary>
        /// <param name="reader">Text reader to read csv text</param>
        public CsvReader(TextReader reader) => 
            _reader = reader;

        /// <summary>
        /// Reads a line
        /// </summary>
        /// <returns>Tokens of the line</returns>
        public IEnumerable<string> ReadLine()
        {
            // ReadLine returns null at end of input; that null and a blank line both yield an
            // empty sequence.
            string line = _reader.ReadLine();

            // The line is read when ReadLine is called, not when the tokens are enumerated.
            return EnumerateTokens(line);
        }

        static IEnumerable<string> EnumerateTokens(string line)
        {
            if (string.IsNullOrEmpty(line))
                yield break;

            MatchCollection splitter = CsvSplit.Matches(line);
            // The last group is the token. Trim strips every leading and trailing quote, so "a,b"
            // becomes a,b.
            foreach (var g in splitter.OfType<Match>().Select(m => m.Groups.OfType<Group>().Last().Value.Trim('\"')))
            {
                yield return g;
            }
        }
    }
}
