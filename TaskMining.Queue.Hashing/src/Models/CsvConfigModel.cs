/*
 * Holds CSV data as header-to-value pairs, with a separate list fixing header order because
 * Dictionary order isn't guaranteed.
 */
using System.Collections.Generic;

namespace TaskMining.Queue.Hashing.Models
{
    public class CsvConfigModel
    {
        public List<string> OrderedHeaders { get; set; }
        public Dictionary<string, string> CsvData { get; set; }
    }
}
