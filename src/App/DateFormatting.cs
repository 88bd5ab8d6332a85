/*
 * Resolves a status string against an optional date and reference day, and turns the resolved
 * status into display text. A status equal to the GetString223 value becomes the GetString312
 * value once its parsed date is on or before the reference day. DescribeStatus calls ResolveStatus
 * first and then maps the result. Both rely on TryParseDate, which accepts only text matching one
 * of two exact invariant-culture formats.
 */
using System;
using System.Globalization;
using Localization;

namespace App
{
    internal static class DateFormatting
    {
        internal static string ResolveStatus(string status, string dateText, DateTime? referenceDate)
        {
            // A blank status defaults to the GetString312 value; any other status only loses its
            // surrounding spaces.
            string value = string.IsNullOrWhiteSpace(status) ? StringDecoder.GetString312() : status.Trim();
            DateTime date;
            // The date matters only when the status equals GetString223 (ignoring case), a
            // reference date is given and the text parses; otherwise the trimmed status comes back
            // unchanged.
            if (!string.Equals(value, StringDecoder.GetString223(), StringComparison.OrdinalIgnoreCase) || !referenceDate.HasValue || !TryParseDate(dateText, out date))
            {
                return value;
            }
            // Both sides are cut to the day, so a date equal to the reference day already counts
            // as reached.
            return date.Date <= referenceDate.Value.Date ? StringDecoder.GetString312() : StringDecoder.GetString223();
        }

        internal static string DescribeStatus(string status, string dateText, DateTime? referenceDate)
        {
            string resolved = ResolveStatus(status, dateText, referenceDate);
            DateTime date;
            if (resolved == StringDecoder.GetString223() && referenceDate.HasValue && TryParseDate(dateText, out date))
            {
                // Whole calendar days: a date three days after the reference gives 3, while zero
                // or a negative count falls through to the fixed descriptions below.
                int days = (date.Date - referenceDate.Value.Date).Days;
                if (days > 0) return StringDecoder.GetString313() + days + StringDecoder.GetString314();
            }
            if (resolved == StringDecoder.GetString312()) return StringDecoder.GetString315();
            if (resolved == StringDecoder.GetString316()) return StringDecoder.GetString317();
            if (resolved == StringDecoder.GetString223()) return StringDecoder.GetString318();
            if (resolved == StringDecoder.GetString319()) return StringDecoder.GetString320();
            // Any resolved value matching none of the known ones is shown as it stands, and a
            // blank one gets the GetString321 text.
            return string.IsNullOrWhiteSpace(resolved) ? StringDecoder.GetString321() : resolved;
        }

        internal static bool TryParseDate(string text, out DateTime date)
        {
            string value = (text ?? string.Empty).Trim();
            // Only the first ten characters, up to a space or 'T', are kept, so a time after the
            // date is dropped; shorter text is parsed as it is.
            if (value.Length >= 10)
            {
                // Slashes and '年' become dashes and two more decoded replacements run, so several
                // separator styles are normalised before the exact parse.
                value = value.Substring(0, 10).Split(' ', 'T')[0].Replace('/', '-').Replace('年', '-').Replace(StringDecoder.GetString322(), StringDecoder.GetString323()).Replace(StringDecoder.GetString324(), string.Empty);
            }
            // TryParseExact with DateTimeStyles.None returns false rather than throwing on text
            // matching neither format, and leaves date at its default.
            return DateTime.TryParseExact(value, new[] { StringDecoder.GetString325(), StringDecoder.GetString326() },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
    }
}
