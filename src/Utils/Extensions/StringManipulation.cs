/*
 * Extension helpers for plain strings and numbers: splitting "name = description" text, thin
 * wrappers over string.Format, compact number display such as 1.23M, and parsing "width x height"
 * resolution strings. FormatBigNumber passes the signed value and its magnitude to
 * SetCompactNumberParts, which picks the suffix and divides. TruncateToTwoDecimals then cuts the
 * quotient to two decimals. None of the methods keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace Utils.Extensions {
    public static class StringManipulation {

        /// <summary>
        /// Splits at the first '=' only and trims the left side, so "Blade Storm = Drops +{0}
        /// swords." gives "Blade Storm"; text with no '=' comes back as given, untrimmed.
        /// </summary>
        public static string GetName(this string text) {

            if (!text.Contains("=")) return text;
            var splitIndex = text.IndexOf("=");

            return text.Substring(0, splitIndex).Trim();
        }
        /// <summary>
        /// Mirror of GetName: returns the trimmed text after the first '=', or the whole text when
        /// there is none.
        /// </summary>
        public static string GetDescription(this string text) {

            if (!text.Contains("=")) return text;
            var splitIndex = text.IndexOf("=");

            return text.Substring(splitIndex + 1).Trim();
        }
        /// <summary>
        /// If the splitter is absent, IndexOf gives -1 and Substring(0) returns the whole trimmed
        /// text; "Player/Jump" gives "Jump".
        /// </summary>
        public static string GetActionKey(string text, char splitter = '/') {

            var splitIndex = text.IndexOf(splitter);

            return text.Substring(splitIndex + 1).Trim();
        }

        /// <summary>
        /// Needs at least one character; everything after the first letter is lowercased, so
        /// "hELLO" becomes "Hello".
        /// </summary>
        public static string CapitalizeFirstLetter(string text) {
            return char.ToUpper(text[0]) + text.Substring(1).ToLower();
        }
        public static string Format(this string str, string val) {
            return string.Format(str, val);
        }
        public static string Format(this string str, string val1, string val2) {
            return string.Format(str, val1, val2);
        }
        public static string Format(this string str, string val1, string val2, string val3) {
            return string.Format(str, val1, val2, val3);
        }
        public static string Format(this string str, int val) {
            return string.Format(str, val);
        }
        /// <summary>
        /// The float is turned into its default string before formatting, so the placeholder
        /// receives text, not a number.
        /// </summary>
        public static string Format(this string str, float val) {
            return string.Format(str, val.ToString());
        }
        public static string Format(this string str, float val1, float val2) {
            return string.Format(str, val1, val2);
        }
        public static string Format(this string str, float val1, float val2, float val3) {
            return string.Format(str, val1, val2, val3);
        }
        public static string Format(this string str, float val1, float val2, float val3, float val4) {
            return string.Format(str, val1, val2, val3, val4);
        }
        /// <summary>
        /// A null or empty list returns the pattern unformatted; one to four values go through the
        /// typed overloads and longer lists are boxed into an object array.
        /// </summary>
        public static string Format(this string str, IReadOnlyList<float> values) {
            if (values == null || values.Count == 0) return str;

            switch (values.Count) {
                case 1: return Format(str, values[0]);
                case 2: return Format(str, values[0], values[1]);
                case 3: return Format(str, values[0], values[1], values[2]);
                case 4: return Format(str, values[0], values[1], values[2], values[3]);
                default: return string.Format(str, ToObjectArray(values));
            }
        }

        private static object[] ToObjectArray(IReadOnlyList<float> values) {
            object[] args = new object[values.Count];
            for (int i = 0; i < values.Count; i++) {
                args[i] = values[i];
            }
            return args;
        }

        public static string FormatBigNumber(this int value, int decimalPlaces = 2) {
            return FormatBigNumber((long)value, decimalPlaces);
        }
        /// <summary>
        /// Values under 1000 in magnitude are printed in full. Otherwise 1234567 becomes 1.23 with
        /// suffix "M", and the "0.##" format drops trailing zeros, giving "1.23M"; -1500 gives
        /// "-1.5K".
        /// </summary>
        public static string FormatBigNumber(this long value, int decimalPlaces = 2) {
            // The magnitude is taken in decimal because negating long.MinValue as a long would
            // overflow.
            decimal absoluteValue = value < 0L ? -(decimal)value : value;

            if (absoluteValue < 1000M) return value.ToString(CultureInfo.InvariantCulture);

            decimal displayValue = value;
            string suffix = string.Empty;

            SetCompactNumberParts(absoluteValue, ref displayValue, ref suffix);

            string format = decimalPlaces > 0 ? "0." + new string('#', decimalPlaces) : "0";
            return displayValue.ToString(format, CultureInfo.InvariantCulture) + suffix;
        }
        /// <summary>
        /// Thresholds are checked from largest to smallest, and the first one not above the
        /// magnitude sets the suffix; anything from a thousand trillion upward still uses "T".
        /// </summary>
        private static void SetCompactNumberParts(decimal absoluteValue, ref decimal displayValue, ref string suffix) {
            (decimal threshold, string suffix)[] Numbers = new (decimal, string)[] {
                (1_000_000_000_000M, "T"),
                (1_000_000_000M, "B"),
                (1_000_000M, "M"),
                (1_000M, "K")
            };

            for (int i = 0; i < Numbers.Length; i++) {
                (decimal threshold, string suffix) entry = Numbers[i];

                if (absoluteValue < entry.threshold) continue;

                var compactValue = TruncateToTwoDecimals(displayValue / entry.threshold);
                if (Math.Abs(compactValue) >= 1000M && i > 0) {
                    var previousEntry = Numbers[i - 1];
                    displayValue = TruncateToTwoDecimals(displayValue / previousEntry.threshold);
                    suffix = previousEntry.suffix;
                    return;
                }

                displayValue = compactValue;
                suffix = entry.suffix;
                return;
            }
        }
        /// <summary>
        /// Cuts toward zero rather than rounding: 1.239 gives 1.23 and -1.239 gives -1.23.
        /// </summary>
        private static decimal TruncateToTwoDecimals(decimal value) {
            return decimal.Truncate(value * 100M) / 100M;
        }

        /// <summary>
        /// Expects text like "1920 x 1080"; the parts around 'x' are trimmed, and text that does
        /// not parse as an int throws.
        /// </summary>
        public static int GetScreenWidth(this string res) {
            return int.Parse(res.Split('x')[0].Trim());
        }
        public static int GetScreenHeight(this string res) {
            return int.Parse(res.Split('x')[1].Trim());
        }
    }
}
