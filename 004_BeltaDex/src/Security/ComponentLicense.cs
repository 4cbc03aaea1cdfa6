/*
 * Wraps a license key that is a signed JWT and checks it once, in the constructor. The token must
 * carry a signature that the RSA public key built from the given string verifies, the fixed issuer
 * and audience, an expiry that has not passed, and a deviceId claim equal to the supplied device
 * ID. The result is stored in IsValid. On success, ExpirationDate and GetRemainingDays expose the
 * expiry read from the token. Every failure is logged and turned into false rather than thrown, so
 * callers must read IsValid after construction.
 */
using AgentModel.Util;
using Microsoft.IdentityModel.Tokens;
using NLog;
using BeltaDex.ClaimExtensions;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace BeltaDex.Security
{
    /// <summary>
    /// ComponentLicense - License implementation for WinForms components
    /// Validates JWT token and manages license state
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ComponentLicense : License
    {
        private readonly ILogger _logger;
        private readonly string _licenseKey;
        private readonly string _deviceId;
        private readonly string _publicKeyStr;
        /// <summary>
        /// Stays default(DateTime) unless validation succeeds, so for an invalid license
        /// GetRemainingDays returns a very large negative number.
        /// </summary>
        private DateTime _expirationDate;
        private string _audience;
        private string _issuer;
        /// <summary>
        /// Set only by the constructor and never recomputed, so IsValid keeps reporting the outcome
        /// of that single check.
        /// </summary>
        private bool _isValid;
        private bool _disposed;

        public ComponentLicense(
            string licenseKey,
            string deviceId,
            string publicKey,
            ILogger logger)
        {
            _licenseKey = licenseKey ?? throw new ArgumentNullException(nameof(licenseKey));
            _deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
            _publicKeyStr = publicKey ?? throw new ArgumentNullException(nameof(publicKey));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Runs only after every field has been assigned, because VerifyKey reads the key,
            // device ID, public key string and logger.
            _isValid = VerifyKey();
        }

        /// <summary>
        /// LicenseKey - Original license key string
        /// </summary>
        public override string LicenseKey => _licenseKey;

        /// <summary>
        /// DeviceId - Device ID for this license
        /// </summary>
        public string DeviceId => _deviceId;

        /// <summary>
        /// ExpirationDate - When this license expires
        /// </summary>
        public DateTime ExpirationDate => _expirationDate;

        /// <summary>
        /// IsValid - Check if license is currently valid
        /// </summary>
        public bool IsValid => _isValid;

        /// <summary>
        /// GetRemainingDays - Days until license expires (negative if expired)
        /// </summary>
        public double GetRemainingDays()
        {
            // Example: an expiry twelve hours from now gives about 0.5, and one twelve hours ago
            // gives about -0.5.
            return (_expirationDate - DateTime.Now).TotalDays;
        }

        /// <summary>
        /// Dispose - Cleanup license resources
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only marks the instance as disposed. No field holds anything to release, and a second
        /// call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                _disposed = true;
            }
        }

        /// <summary>
        /// ValidateToken checks signature, issuer, audience and lifetime in one call and throws on
        /// any mismatch. The device check then runs on the returned claims, and the claim fields
        /// are filled only when both pass.
        /// </summary>
        private bool VerifyKey()
        {
            // 실제 검증 로직 수행
            var tokenHandler = new JwtSecurityTokenHandler();

            try
            {
                // JWT 검증 플래그 (기본적으로 필수 검증 정책 유지)
                TokenValidationParameters validationParameters = new TokenValidationParameters
                {
                    RequireExpirationTime = true,
                    RequireSignedTokens = true,
                    ValidateAudience = true,
                    ValidIssuer = "issuer.example",
                    ValidAudience = "audience.example",
                    ValidateIssuer = true,
                    ValidateLifetime = true,
                    IssuerSigningKey = new RsaSecurityKey(RSAUtil.GetRsaPublicKey(_publicKeyStr))
                };

                // 실제 JWT 검증
                ClaimsPrincipal principal = tokenHandler.ValidateToken(
                    _licenseKey,
                    validationParameters,
                    out SecurityToken validatedToken);

                // Device ID 검증
                Claim deviceIdClaim = principal.FindFirst("deviceId");

                // A missing claim fails the same way as a different value. string.Equals here is
                // ordinal and case-sensitive.
                if (deviceIdClaim == null || !_deviceId.Equals(deviceIdClaim.Value))
                {
                    _logger.Warn($"License validation failed: Device ID mismatch. " +
                        $"Expected: {_deviceId}, Found: {deviceIdClaim?.Value ?? "null"}");
                    return false;
                }

                // Audience와 Expiration Date 추출
                _audience = principal.FindFirst("aud")?.Value;
                _expirationDate = principal.GetExpDate();
                _issuer = validatedToken.Issuer;

                _logger.Info($"License validated successfully. Expires: {_expirationDate}");
                return true;
            }
            catch (SecurityTokenExpiredException ex)
            {
                // The specific catches sit before the general one so that expiry is logged as a
                // warning and signature or other failures as errors.
                _logger.Warn(ex, "License expired: " + ex.Message);
                return false;
            }
            catch (SecurityTokenInvalidSignatureException ex)
            {
                _logger.Error(ex, "Invalid license signature: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "License validation failed: " + ex.Message);
                return false;
            }
        }
    }
}
