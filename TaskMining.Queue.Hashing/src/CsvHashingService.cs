using System.Collections.Generic;
using System.IO;
using System.Xml;
using TaskMining.Queue.Hashing.HashingEngine;
using TaskMining.Queue.Hashing.Utils;

namespace TaskMining.Queue.Hashing
{
    public class CsvHashingService
    {
        private readonly WordHashingEngine _hashingEngine;
        private readonly CsvHelper _csvHelper = new CsvHelper();

        private readonly string[] _alwaysHashHeaders = new[] { "ClipboardContent", "keyStroke" };
        private readonly string[] _additionalHashedHeaders = new[] { "ElementName" };
        private readonly string[] _csvHashedSelectorsHeaders = new[] { "Selector", "FullSelector", "ElementsLocations" };

        public CsvHashingService(WordHashingEngine hashingEngine)
        {
            _hashingEngine = hashingEngine;
        }

        public void Hash(Stream csvStream, Stream csvHashedStream)
        {
            var csvConfigModel = _csvHelper.ReadCsv(csvStream);

            var csvData = csvConfigModel.CsvData;
            HashCsvFields(csvData, _alwaysHashHeaders);
            if (_hashingEngine.HashingConfig.AdditionalFieldsCsvHashing)
            {
                HashCsvFields(csvData, _additionalHashedHeaders);
            }
            if (_hashingEngine.HashingConfig.HashSelector)
            {
                HashSelectors(csvData);
            }

            _csvHelper.WriteCsv(csvHashedStream, csvConfigModel);
        }

        public string HashSelector(string selector)
        {
            var selectorXmlDoc = new XmlDocument();
            selectorXmlDoc.LoadXml("<uipath>" + selector + "</uipath>");
            var selectorXmlRoot = selectorXmlDoc.DocumentElement;

            foreach (XmlNode node in selectorXmlRoot.ChildNodes)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    if (!"title".Equals(attribute.Name) && !"name".Equals(attribute.Name))
                    {
                        continue;
                    }

                    var unescapedContent = System.Uri.UnescapeDataString(attribute.Value);
                    var hash = _hashingEngine.GetHash(unescapedContent);
                    attribute.Value = System.Uri.EscapeUriString(hash);
                }
            }

            //NOTE: XML element has its own HTML expression and the quote should be replaced with the single quote.
            return selectorXmlRoot.InnerXml.Replace('"', '\'');
        }

        public void HashSelectors(IDictionary<string, string> csvData)
        {
            foreach (var selectorField in _csvHashedSelectorsHeaders)
            {
                if (csvData.ContainsKey(selectorField) && !string.IsNullOrEmpty(csvData[selectorField]))
                {
                    csvData[selectorField] = HashSelector(csvData[selectorField]);
                }
            }
        }

        public void HashCsvFields(IDictionary<string, string> csvData, string[] csvHeaders)
        {
            foreach (var csvHeader in csvHeaders)
            {
                if (csvData.ContainsKey(csvHeader) && !string.IsNullOrEmpty(csvData[csvHeader]))
                {
                    csvData[csvHeader] = _hashingEngine.GetHash(csvData[csvHeader]);
                }
            }

        }
    }
}
