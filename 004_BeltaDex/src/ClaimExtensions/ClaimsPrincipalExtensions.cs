using System;
using System.Security.Claims;

namespace BeltaDex.ClaimExtensions
{
    public static class ClaimsPrincipalExtensions
    {
        /// <summary>
        /// The JWT "exp" claim (Unix seconds) as local time; DateTime.MinValue when it is missing
        /// or unreadable.
        /// </summary>
        public static DateTime GetExpDate(this ClaimsPrincipal principal)
        {
            var exp = principal?.FindFirst("exp")?.Value;
            if (long.TryParse(exp, out long seconds))
            {
                return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
            }

            return DateTime.MinValue;
        }
    }
}
