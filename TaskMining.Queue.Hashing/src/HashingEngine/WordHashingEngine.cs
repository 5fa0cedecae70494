using Kuromoji.NET.Tokenizers.UniDic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TaskMining.Queue.Hashing.Models;

namespace TaskMining.Queue.Hashing.HashingEngine
{
    public class WordHashingEngine
    {
        private readonly HashFunction _hashFunction;
        private readonly System.Text.RegularExpressions.Regex _wordRegex = new System.Text.RegularExpressions.Regex("([一-龠]+|[ぁ-ゔ]+|[ァ-ヴー]+|[a-zA-Z0-9]+|[ａ-ｚＡ-Ｚ０-９]+|[々〆〤]+)+");
        private readonly Dictionary<string, HashSet<string>> _libraryWords;
        public HashingConfig HashingConfig;
        private Tokenizer _japaneseTokenizer;

        public WordHashingEngine(HashingConfig hashingConfig)
        {
            HashingConfig = hashingConfig;
            _hashFunction = HashFunction.GetInstance(hashingConfig.HashAlgorithm, hashingConfig.Salt);
            var languageDictionaryLoader = new LanguageDictionaryProvider(HashingConfig.Lang);
            _libraryWords = languageDictionaryLoader.LoadLanguagesDictionary();
        }

        public string GetHash(string inputString, string wordLang)
        {
            bool isJapanese = wordLang == "ja";
            string inputSentence = isJapanese ? TokenizeJapaneseSentense(inputString) : inputString;
            MatchCollection matches = _wordRegex.Matches(inputSentence);
            var builder = new StringBuilder();
            int lastIndex = 0;

            for (var i = 0; i < matches.Count; i++)
            {
                Match match = matches[i];
                builder.Append(inputSentence.Substring(lastIndex, (match.Index - lastIndex)));

                string word;
                if (isJapanese)
                {
                    word = _libraryWords[wordLang].Contains(match.Value.ToLower()) ? match.Value : _hashFunction.ComputeHash(match.Value.ToLower());

                }
                else
                {
                    word = _libraryWords[wordLang].Contains(match.Value.ToLower()) ? match.Value : _hashFunction.ComputeHash(match.Value.ToLower());
                }
                builder.Append(word);
                lastIndex = (match.Index + match.Length);

                if(i == matches.Count - 1)
                {
                    builder.Append(inputSentence.Substring(lastIndex));
                }
            }

            if(builder.Length > 0)
            {
                return builder.ToString();
            }

            return inputSentence;
        }

        public string GetHash(string originalString)
        {
            var result = new StringBuilder();
            var word = new StringBuilder();


            foreach (var ch in originalString)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    word.Append(ch);
                    continue;
                }

                if (word.Length > 0)
                {
                    var wordStr = word.ToString();
                    var encWord = IsWordInDictionary(wordStr.ToLower()) ? wordStr : _hashFunction.ComputeHash(wordStr.ToLower());

                    result.Append(encWord);
                    word = new StringBuilder();
                }

                result.Append(ch);
            }
            if (word.Length > 0)
            {
                var wordStr = word.ToString();
                var encWord = IsWordInDictionary(wordStr.ToLower()) ? wordStr : _hashFunction.ComputeHash(wordStr.ToLower());
                result.Append(encWord);
            }

            return result.ToString();
        }

        private bool IsWordInDictionary(string word)
        {
            foreach (var lngLibs in _libraryWords.Values)
            {
                if (lngLibs.Contains(word))
                {
                    return true;
                }
            }
            return false;
        }

        private Tokenizer CreateJapaneseSentenseTokenizer()
        {
            string dictionaryPath = new Uri(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\lang\\unidic.zip").LocalPath;

            return new Tokenizer(dictionaryPath);
        }

        private string TokenizeJapaneseSentense(string word)
        {
            if (_japaneseTokenizer == null)
            {
                _japaneseTokenizer = CreateJapaneseSentenseTokenizer();
            }
            var tokenizedWord = new StringBuilder();
            var tokenizedBatch = _japaneseTokenizer.Tokenize(word);

            foreach (var token in tokenizedBatch)
            {
                tokenizedWord.Append(token.Surface);
                tokenizedWord.Append(" ");
            }

            return tokenizedWord.ToString().Trim();
        }
    }
}
