using AgentModel.Interfaces;
using BeltaDex.Helpers;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace BeltaDex.Security
{
    /// <summary>
    /// ComponentLicenseProvider - License provider implementation for WinForms components
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ComponentLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// GetLicense - Gets license for component type and instance
        /// Used by WinForms components to validate license before instantiation
        /// </summary>
        /// <param name="context">License context</param>
        /// <param name="type">Component type being licensed</param>
        /// <param name="instance">Component instance (may be null)</param>
        /// <param name="allowExceptions">Whether to throw exceptions on validation failure</param>
        /// <returns>License instance or null if invalid</returns>
        public override License GetLicense(
            LicenseContext context,
            Type type,
            object instance,
            bool allowExceptions)
        {
            // Service resolution also sits inside this try. With allowExceptions false, any
            // failure returns null. With it true, the LicenseExceptions thrown below are also
            // caught here and rethrown wrapped, with the "Failed to get license:" prefix and the
            // original as the inner exception.
            try
            {
                // Get dependencies from ServiceResolver
                var userSettingProvider = ServiceResolver.Resolve<IUserSettingProvider>();
                var logger = ServiceResolver.Resolve<NLog.ILogger>();

                // Retrieve license token and device ID
                string tokenStr = userSettingProvider.GetLicenseToken();
                // A null device ID or public key makes the ComponentLicense constructor throw
                // ArgumentNullException, which the catch below handles.
                string deviceId = userSettingProvider.GetDeviceId();
                string publicKey = userSettingProvider.GetPublicKey();

                // Validate token exists
                if (string.IsNullOrEmpty(tokenStr))
                {
                    // Null and empty tokens are both rejected before any license object is built.
                    if (allowExceptions)
                    {
                        throw new LicenseException(
                            type,
                            instance,
                            "License key not found");
                    }

                    return null;
                }

                // Create and validate license
                var license = new ComponentLicense(tokenStr, deviceId, publicKey, logger);

                if (!license.IsValid)
                {
                    // An invalid license is disposed here, so it never reaches the caller.
                    license.Dispose();

                    if (allowExceptions)
                    {
                        throw new LicenseException(
                            type,
                            instance,
                            "License is invalid");
                    }

                    return null;
                }

                // From here the caller owns the license and its disposal.
                return license;
            }
            catch (Exception ex)
            {
                if (allowExceptions)
                {
                    throw new LicenseException(
                        type,
                        instance,
                        "Failed to get license: " + ex.Message,
                        ex);
                }

                return null;
            }
        }
    }
}
