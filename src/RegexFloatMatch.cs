/*
 * Checks and parses numbers typed by the user, accepting either a dot or a comma as the decimal
 * separator.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ChannelProfileConfig
{
    internal class RegexFloatMatch
    {
        /// <summary>
        /// The pattern allows a sign, digits, and an optional fraction and exponent. Digits are
        /// required on both sides of the separator, so ".5" and "5." fail.
        /// </summary>
        private static readonly Regex _floatRegex = new Regex(
            @"^([+-]?)([0-9]+)([\.,][0-9]+)?([eE][+-]?[0-9]+)?$",
            RegexOptions.Compiled);

        public static bool IsFloat(string input, out double value)
        {
            if (input == null)
            {
                value = 0;
                return false;
            }

            if (_floatRegex.IsMatch(input))
            {
                // Replacing the comma makes "1,5" parse as 1.5 whatever the current culture.
                value = double.Parse(input.Replace(',', '.'), CultureInfo.InvariantCulture);
                return true;
            }

            value = 0;
            return false;
        }
    }
}
