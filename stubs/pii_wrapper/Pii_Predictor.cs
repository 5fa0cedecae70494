// Stand-in for the maker's native PII model wrapper (pii_wrapper.Pii_Predictor), which is not fetched: decides with its own
// rules whether a text holds personal data (e-mail address, card number with a valid Luhn checksum, IBAN with a valid
// check number, US social security number, phone number), one answer per text in the order given.
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace pii_wrapper
{
    public class Pii_Predictor
    {
        private static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}");
        private static readonly Regex CardNumber = new Regex(@"(?<![\w-])\d(?:[ -]?\d){12,18}(?![\w-])");
        private static readonly Regex Iban = new Regex(@"(?<!\w)[A-Z]{2}\d{2}(?: ?[A-Z0-9]){11,30}(?!\w)");
        private static readonly Regex Ssn = new Regex(@"(?<![\w-])\d{3}-\d{2}-\d{4}(?![\w-])");
        private static readonly Regex Phone = new Regex(@"(?<![\w.+-])\+?\(?\d[\d ().-]{5,}\d(?![\w-])");
        private static readonly Regex Date = new Regex(@"^\d{1,4}[./-]\d{1,2}[./-]\d{1,4}$");

        private static Pii_Predictor _instance;

        public static void init()
        {
            _instance = new Pii_Predictor();
        }

        public static Pii_Predictor getInstance() => _instance;

        public IEnumerable<PiiPrediction> predict(IEnumerable<OcrObject> items)
            => items.Select(item => Predict(item.text ?? string.Empty)).ToList();

        private static PiiPrediction Predict(string text)
        {
            var entityType =
                Email.IsMatch(text) ? "EMAIL_ADDRESS" :
                CardNumber.Matches(text).Cast<Match>().Any(x => IsLuhnValid(Digits(x.Value))) ? "CREDIT_CARD" :
                Iban.Matches(text).Cast<Match>().Any(x => IsIbanValid(x.Value.Replace(" ", ""))) ? "IBAN_CODE" :
                Ssn.IsMatch(text) ? "US_SSN" :
                Phone.Matches(text).Cast<Match>().Any(x => IsPhone(x.Value)) ? "PHONE_NUMBER" :
                null;

            return new PiiPrediction { entity_type = entityType, is_pii = entityType != null };
        }

        private static string Digits(string text) => new string(text.Where(char.IsDigit).ToArray());

        private static bool IsLuhnValid(string digits)
        {
            var sum = 0;
            for (var i = 0; i < digits.Length; i++)
            {
                var digit = digits[digits.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                }

                sum += digit;
            }

            return sum % 10 == 0;
        }

        // ISO 13616: the country and check digits moved to the end, letters as 10..35, the number mod 97 is 1
        private static bool IsIbanValid(string iban)
        {
            var rearranged = iban.Substring(4) + iban.Substring(0, 4);
            var number = string.Concat(rearranged.Select(ch => char.IsDigit(ch) ? ch.ToString() : (ch - 'A' + 10).ToString()));
            return BigInteger.Parse(number) % 97 == 1;
        }

        private static bool IsPhone(string candidate)
        {
            var digits = Digits(candidate).Length;
            return digits >= 7 && digits <= 15 && !Date.IsMatch(candidate);
        }
    }

    /// <summary>The answer for one text.</summary>
    public class PiiPrediction
    {
        public string entity_type;
        public bool is_pii;
    }
}
