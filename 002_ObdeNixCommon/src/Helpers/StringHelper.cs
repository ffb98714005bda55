/*
 * Normalizes text for searching. It removes diacritics, lowercases, keeps only ASCII letters,
 * digits and optionally single spaces, and simplifies license plate strings. ToSearchText chains
 * ToUnsignedLowerText and RemoveSpecialCharacters. Every public method except
 * RemoveSpecialCharacters returns an empty string for empty or whitespace-only input.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ObdeNix.Common.Helpers
{
    public class StringHelper
    {
        /// <summary>
        /// Chuyen Tieng Viet thanh khong dau
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ToUnsignedText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return String.Empty;
            }

            // FormD splits a letter from its accents. "ế" becomes 'e' plus two combining marks,
            // which the loop drops as NonSpacingMark.
            var normalizedString = text.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            for (int i = 0; i < normalizedString.Length; i++)
            {
                var c = normalizedString[i];
                var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(normalizedString[i]);
                }
            }

            // Đ and đ have no decomposition, so they are mapped by hand.
            stringBuilder = stringBuilder.Replace('Đ', 'D');
            stringBuilder = stringBuilder.Replace('đ', 'd');

            return stringBuilder.ToString().Normalize(NormalizationForm.FormD);
        }

        public static string ToUnsignedLowerText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return String.Empty;
            }

            // Lowercasing first means only 'đ' needs mapping below; ToLower uses the current
            // culture.
            text = text.ToLower();

            var normalizedString = text.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            for (int i = 0; i < normalizedString.Length; i++)
            {
                var c = normalizedString[i];
                var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(normalizedString[i]);
                }
            }

            stringBuilder = stringBuilder.Replace('đ', 'd');

            return stringBuilder.ToString().Normalize(NormalizationForm.FormD);
        }
        
        /// <summary>
        /// Get Search Text
        /// </summary>
        /// <param name="str"></param>
        /// <param name="isGetSpace"></param>
        /// <returns></returns>
        public static string ToSearchText(string str, bool isGetSpace = true)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return String.Empty;
            }

            //Convert to Text Not Sign
            str = StringHelper.ToUnsignedLowerText(str.Trim());

            //Remove Special Characters: dấu chấm, phẩy, gạch ngang, cách, gạch dưới.
            str = StringHelper.RemoveSpecialCharacters(str, isGetSpace) ;

            return str;
        }

        public static string ToSearchTextWithoutSpace(string str)
        {
            return ToSearchText(str, false);
        }
        /// <summary>
        /// Anything outside 0-9, A-Z and a-z is dropped, accented letters included, so diacritics
        /// must be removed first. With isGetSpace, a space is skipped only when the previous input
        /// character was a space. "a  b" gives "a b", but "a - b" gives "a  b", because the dash
        /// counts as the previous character. Leading and trailing single spaces are kept.
        /// </summary>
        public static string RemoveSpecialCharacters(string str, bool isGetSpace=false)
        {
            StringBuilder sb = new StringBuilder();

            if (isGetSpace)
            {
                char prevChar = 'a';
                foreach (char c in str)
                {
                    if (c == ' ' && prevChar == ' ')
                    {
                        continue;
                    }

                    prevChar = c;
                    if ((c >= '0' && c <= '9')
                    || (c >= 'A' && c <= 'Z')
                    || (c >= 'a' && c <= 'z')
                         || c == ' ')
                    {
                        sb.Append(c);
                    }
                }
            }
            else
            {                

                foreach (char c in str)
                {                    
                    if ((c >= '0' && c <= '9')
                    || (c >= 'A' && c <= 'Z')
                    || (c >= 'a' && c <= 'z'))
                    {
                        sb.Append(c);
                    }
                }
            }

            return sb.ToString();
        }

        public static string GetSearchLicensePlate(string lcPlate)
        {
            if(string.IsNullOrWhiteSpace(lcPlate))
            {
                return string.Empty;
            }

            // Only '-', '.', ' ' and '_' are removed: "51A-123.45" gives "51a12345".
            return lcPlate.ToLower().Replace("-", "").Replace(".", "").Replace(" ", "").Replace("_", "");
        }
    }
}
