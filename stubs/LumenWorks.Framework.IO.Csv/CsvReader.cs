// Stand-in for the LumenWorks CSV reader (LumenWorks.Framework.IO.Csv.CsvReader), which no registry serves here:
// the members 012's LanguageDictionaryProvider calls, reading records through 003's CSV reader.
using System;
using System.IO;
using System.Linq;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        private readonly TextReader _textReader;
        private readonly UiPath.TaskMining.Data.Csv.CsvReader _reader;
        private readonly string[] _headers;
        private string[] _record = new string[0];

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            _textReader = reader;
            _reader = new UiPath.TaskMining.Data.Csv.CsvReader(reader);
            _headers = hasHeaders ? _reader.ReadLine().ToArray() : new string[0];
        }

        public string[] GetFieldHeaders() => _headers;

        /// <summary>Moves to the next record; false at the end. Empty lines are skipped.</summary>
        public bool ReadNextRecord()
        {
            while (_textReader.Peek() >= 0)
            {
                _record = _reader.ReadLine().ToArray();
                if (_record.Length > 0)
                {
                    return true;
                }
            }

            return false;
        }

        public string this[int field] => _record[field];

        public void Dispose() => _textReader.Dispose();
    }
}
