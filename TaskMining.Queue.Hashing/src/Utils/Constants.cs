/*
 * Shared string constants: configuration property keys, a default language code, and the file
 * extensions for computer-vision, OCR and CSV files.
 */
namespace TaskMining.Queue.Hashing.Utils
{
    public static class Constants
    {
        public static readonly string SaltProperty = "salt";
        public static readonly string AdditionalLanguageProperty = "additionalLanguage";
        public static readonly string AdditionalFieldsCsvHashingProperty = "additionalFieldsCsvHashing";
        public static readonly string HashAlgorithmProperty = "hashAlgorithm";
        public static readonly string DefaultLanguage = "eng";
        public static readonly string HashOcrProperty = "hashOcr";
        public static readonly string HashSelectorProperty = "hashSelector";
        /// <summary>
        /// Extensions are stored without a leading dot.
        /// </summary>
        public static readonly string ComputerVisionFileExtension = "magmaout";
        public static readonly string OcrFileExtension = "ocr";
        public static readonly string CsvFileExtension = "csv";
    }
}
