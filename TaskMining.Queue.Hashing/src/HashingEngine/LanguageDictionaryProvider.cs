/*
 * Builds a map from two-letter language code to a set of allowed words by reading CSV files from a
 * "lang" folder beside the executing assembly. A file is loaded only if the part of its name
 * before the first underscore matches the two-letter form of one of the configured three-letter
 * codes, and only if its header row contains an "AllowedWord" column.
 */
using LumenWorks.Framework.IO.Csv;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TaskMining.Queue.Hashing.HashingEngine
{
    public class LanguageDictionaryProvider
    {
        /// <summary>
        /// Three-letter language codes; each one is checked through Convert3LetterTo2LetterCode, so
        /// any value other than eng, ita or jpn throws when it is reached.
        /// </summary>
        private readonly string[] _supportedDictionaries;

        public LanguageDictionaryProvider(string[] supportedDictionaries)
        {
            _supportedDictionaries = supportedDictionaries;
        }

        public Dictionary<string, HashSet<string>> LoadLanguagesDictionary()
        {
            var languageDictionary = new Dictionary<string, HashSet<string>>();

            // Appends "\lang" to the assembly's directory; a missing folder yields an empty map.
            string execFolderPath = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\lang").LocalPath;

            if (Directory.Exists(execFolderPath))
            {
                foreach (string filePath in Directory.GetFiles(execFolderPath, "*.csv"))
                {
                    if (IsSupportedLanguageDictionary(Path.GetFileName(filePath)))
                    {
                        // The true argument makes the reader treat the first row as headers.
                        using var dictionaryReader = new CsvReader(new StreamReader(filePath), true);
                        string[] headers = dictionaryReader.GetFieldHeaders();

                        if (HasAllowedWordsColumns(headers))
                        {
                            var allowedWords = new HashSet<string>();
                            while (dictionaryReader.ReadNextRecord())
                            {
                                // The word is taken from the first field of each record;
                                // duplicates collapse in the set.
                                string word = dictionaryReader[0];
                                allowedWords.Add(word);
                            }

                            // Key is the file name's first two characters, e.g. "en_words.csv"
                            // gives "en"; two matching files with the same prefix make Add throw.
                            languageDictionary.Add(Path.GetFileNameWithoutExtension(filePath).Substring(0, 2), allowedWords);
                        }
                    }
                }
            }

            return languageDictionary;
        }

        /// <summary>
        /// Stops at the first matching entry, so a code that cannot be converted only throws if no
        /// earlier entry matched.
        /// </summary>
        private bool IsSupportedLanguageDictionary(string fileName)
        {
            string lang = GetLanguageFromDictionaryName(fileName);
            if (lang != null)
            {
                foreach (string language in _supportedDictionaries)
                {
                    if (lang.Equals(Convert3LetterTo2LetterCode(language)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool HasAllowedWordsColumns(string[] headers)
        {
            foreach (string header in headers)
            {
                // Exact, case-sensitive comparison.
                if ("AllowedWord".Equals(header))
                {
                    return true;
                }
            }
            return false;
        }

        private string GetLanguageFromDictionaryName(string dictionaryName)
        {
            // A name without an underscore returns the whole file name, extension included, which
            // then matches no code.
            string[] splittedName = dictionaryName.Split('_');

            return splittedName[0];
        }

        private string Convert3LetterTo2LetterCode(string threeLetterCode)
        {
            string twoLetterCode = null;

            switch (threeLetterCode)
            {
                case "eng":
                    twoLetterCode = "en";
                    break;
                case "ita":
                    twoLetterCode = "it";
                    break;
                case "jpn":
                    twoLetterCode = "ja";
                    break;
                // Codes outside the three mapped ones raise a bare exception.
                default:
                    throw new System.Exception();
            }

            return twoLetterCode;
        }
    }
}
