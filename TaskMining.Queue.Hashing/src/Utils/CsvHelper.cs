using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TaskMining.Queue.Hashing.Models;

namespace TaskMining.Queue.Hashing.Utils
{
    public class CsvHelper
    {
        private static readonly Regex CsvSplit = new Regex("(?<=^|,)(\"(?:[^\"]+|\"\")*\"|[^,]*)", RegexOptions.Compiled);
        private static readonly string _delimiter = ",";

        public CsvConfigModel ReadCsv(Stream stream)
        {
            var orderedHeaders = new List<string>();
            string csvRaw;
            using (var reader = new StreamReader(stream))
            {
                csvRaw = reader.ReadToEnd();
            }

            var csvData =
                    csvRaw.Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries)
                        .SelectMany(line => SplitCsvLine(line).Select((s, i) => new { Index = i, Content = s }))
                        .ToLookup(x => x.Index)
                        .Select(x =>
                        {
                            var parts = x.ToArray();
                            var valueProvided = parts.Length > 1;
                            var header = parts[0].Content.Trim();
                            orderedHeaders.Add(header);

                            return new
                            {
                                Name = header,
                                Value = valueProvided ? parts[1].Content.Trim(new[] { '\"', ' ' }) : string.Empty
                            };
                        })
                        .ToDictionary(x => x.Name, x => x.Value);

            return new CsvConfigModel
            {
                OrderedHeaders = orderedHeaders,
                CsvData = csvData
            };
        }

        public string ConvertObjectToString(CsvConfigModel configModel)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(_delimiter, configModel.OrderedHeaders));
            sb.AppendLine(string.Join(_delimiter, GetOrderedValues(configModel)));
            return sb.ToString();
        }

        private static List<string> GetOrderedValues(CsvConfigModel configModel)
        {
            return configModel.OrderedHeaders
                .Select(key => "\"" + configModel.CsvData[key] + "\"")
                .ToList();

        }

        public string[] SplitCsvLine(string input)
        {
            var result = new List<string>();
            foreach (Match match in CsvSplit.Matches(input))
            {
                var value = match.Value;
                result.Add(value.TrimStart(','));
            }

            return result.ToArray();
        }

        public void WriteCsv(Stream stream, CsvConfigModel csvModel)
        {
            var csvString = ConvertObjectToString(csvModel);
            using (var writer = new StreamWriter(stream, System.Text.Encoding.UTF8, 4096, false))
            {
                writer.Write(csvString);
            }
        }
    }
}
