using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
namespace WpfDash
{
    /// <summary>
    /// The build's age. The build date is stamped into the assembly when it is built
    /// (AssemblyMetadata "BuildDate"); a build expires 90 days after it and shows a notice from
    /// day 60. A build without a readable stamp counts as expired.
    /// </summary>
    public static class BuildInfo
    {
        public const int NoticeDays = 60;
        public const int ExpiryDays = 90;

        /// <summary>The stamped build date (UTC day), or null when the stamp is missing.</summary>
        public static DateTime? BuildDate
        {
            get
            {
                string? stamp = typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
                return DateTime.TryParseExact(stamp, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
            }
        }

        public static bool IsExpired => ExpiredAt(BuildDate, DateTime.UtcNow);

        public static string ExpiredMessage =>
            $"This RaceVisor build{(BuildDate is { } d ? " from " + d.ToString("yyyy-MM-dd") : "")} has expired " +
            $"(builds run for {ExpiryDays} days). Please download the current version.";

        /// <summary>The watermark shown from day 60 on; null while the build is fresh.</summary>
        public static string? StaleNotice => NoticeAt(BuildDate, DateTime.UtcNow);

        public static bool ExpiredAt(DateTime? built, DateTime now) =>
            built is not { } b || (now - b).TotalDays >= ExpiryDays;

        public static string? NoticeAt(DateTime? built, DateTime now)
        {
            if (built is not { } b) return "RaceVisor build date unknown - expired";
            double age = (now - b).TotalDays;
            if (age < NoticeDays) return null;
            int left = Math.Max(0, (int)Math.Ceiling(ExpiryDays - age));
            return $"RaceVisor build is {(int)age} days old - expires in {left} day(s), please update";
        }
    }
}
