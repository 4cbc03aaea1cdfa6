/*
 * Reads claims from a JWT by parsing only: ReadJwtToken and CanReadToken check neither signature
 * nor lifetime. Each method makes its own handler, and a parse error is logged through NLog and
 * returned as null.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using NLog;

namespace Utils
{
    public static class JwtHelper
    {
        public static DateTime? GetTokenExpirationInUtc(string jwtToken)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwt = tokenHandler.ReadJwtToken(jwtToken);

                // The expiry is returned only when "exp" is stored as a long; a missing claim or
                // any other stored type gives null. FromUnixTimeSeconds reads it as seconds since
                // the Unix epoch.
                if (jwt.Payload.TryGetValue("exp", out var expObj) && expObj is long expUnixTime)
                {
                    // Convert Unix timestamp to UTC
                    DateTimeOffset expUtc = DateTimeOffset.FromUnixTimeSeconds(expUnixTime);
                    return expUtc.UtcDateTime;
                }
                return null;
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, $"Error decoding JWT: {ex.Message}");
                return null;
            }
        }
        public static string GetUserId(string jwtToken)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var jwt = tokenHandler.ReadJwtToken(jwtToken);
                // The payload is looked up by the full name-identifier claim-type URI; a token
                // that carries the ID under a short name such as "sub" gives null.
                if (jwt.Payload.TryGetValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", out var nameIdentifier))
                {
                    return nameIdentifier?.ToString();
                }
                return null;
            }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, $"Error decoding JWT: {ex.Message}");
                return null;
            }
        }


        public static bool IsJwtFormat(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return false;
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                // Checks the token's form only, so a well-formed token with a bad signature still
                // returns true.
                return tokenHandler.CanReadToken(token);
            }
            catch
            {
                return false;
            }
        }
    }

}
