// Stand-in for the AF SDK's AFTime and AFTimeSpan: only the members that Module1 calls.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace OSIsoft.AF.Time
{
    /// <summary>One instant, kept in UTC.</summary>
    public readonly struct AFTime
    {
        // A start ("*", "t", a date...) followed by offsets such as "-1h" or "+8h".
        private static readonly Regex Syntax = new Regex(@"^\s*(.*?)\s*((?:[+-]\s*\d+\s*[smhd]\s*)*)$", RegexOptions.IgnoreCase);
        private static readonly Regex Offset = new Regex(@"([+-])\s*(\d+)\s*([smhd])", RegexOptions.IgnoreCase);

        private readonly DateTime utc;

        /// <summary>A Local or Unspecified value is read as local wall-clock time.</summary>
        public AFTime(DateTime value)
        {
            utc = value.ToUniversalTime();
        }

        /// <summary>Seconds since 1970-01-01 00:00:00 UTC.</summary>
        public AFTime(double seconds)
        {
            utc = DateTime.UnixEpoch.AddSeconds(seconds);
        }

        /// <summary>PI time text: "*", "t", "today", "y", "yesterday" or an absolute time, each optionally
        /// followed by offsets of s, m, h or d; offsets alone count from now.</summary>
        public AFTime(string text)
        {
            Match match = Syntax.Match(text);
            string start = match.Groups[1].Value.ToLowerInvariant();
            DateTime time;
            if (start == "*" || (start.Length == 0 && match.Groups[2].Length > 0))
            {
                time = DateTime.Now;
            }
            else if (start == "t" || start == "today")
            {
                time = DateTime.Today;
            }
            else if (start == "y" || start == "yesterday")
            {
                time = DateTime.Today.AddDays(-1);
            }
            else if (!DateTime.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out time))
            {
                throw new FormatException($"'{text}' is not a valid time.");
            }
            foreach (Match offset in Offset.Matches(match.Groups[2].Value))
            {
                double unit = char.ToLowerInvariant(offset.Groups[3].Value[0]) switch { 's' => 1, 'm' => 60, 'h' => 3600, _ => 86400 };
                time = time.AddSeconds((offset.Groups[1].Value == "-" ? -unit : unit) * int.Parse(offset.Groups[2].Value));
            }
            utc = time.ToUniversalTime();
        }

        public DateTime UtcTime => utc;

        public DateTime LocalTime => utc.ToLocalTime();

        /// <summary>The local time, as text that AFTime(string) reads back.</summary>
        public override string ToString()
        {
            return LocalTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
        }
    }

    public readonly struct AFTimeSpan
    {
        private readonly TimeSpan value;

        public AFTimeSpan(TimeSpan value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }
}
