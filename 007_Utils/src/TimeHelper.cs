using System;

namespace Utils
{
    public static class TimeHelper
    {
        // Windows standard timezone id for Korea Standard Time
        private const string KOREAN_STANDARD_TIME = "Korea Standard Time";
        // IANA id of the same zone, for systems (Mono on Linux) that lack the Windows id
        private const string KOREAN_IANA_TIME = "Asia/Seoul";

        private static TimeZoneInfo FindKoreaTimeZone()
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(KOREAN_STANDARD_TIME); }
            catch (TimeZoneNotFoundException) { return TimeZoneInfo.FindSystemTimeZoneById(KOREAN_IANA_TIME); }
        }

        /// <summary>
        /// Converts a KST time string (e.g. from server responses) into the local PC's time zone.
        /// Returns null if the string cannot be parsed.
        /// </summary>
        public static DateTime? GetLocalTime(string dateTimeString)
        {
            if (string.IsNullOrWhiteSpace(dateTimeString))
                return null;

            // TryParse uses the current culture, so the same string can parse differently on
            // differently configured PCs.
            if (!DateTime.TryParse(dateTimeString, out var kstTime))
                return null;

            return GetLocalTime(kstTime);
        }

        /// <summary>
        /// Converts a KST (UTC+9) DateTime to the local PC's time zone.
        /// </summary>
        public static DateTime GetLocalTime(DateTime kstDateTime)
        {
            // Ensure we treat the input as unspecified (KST) before converting.
            var dt = DateTime.SpecifyKind(kstDateTime, DateTimeKind.Unspecified);

            // Get KST TimeZoneInfo; On Windows it's "Korea Standard Time".
            var korLocation = FindKoreaTimeZone();

            // Convert from KST (korLocation) to local
            return TimeZoneInfo.ConvertTime(dt, korLocation, TimeZoneInfo.Local);
        }

        /// <summary>
        /// Gets the current time in KST as a DateTime.
        /// </summary>
        public static DateTime GetKoreaNow()
        {
            // Returns a DateTime with Kind Unspecified holding the wall-clock time in KST.
            return TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.UtcNow,
                FindKoreaTimeZone()
            );
        }
    }
}
