using System;
namespace AgentModel.Model.API
{
    /// <summary>
    /// Holds the server address, timeout and one relative path per endpoint. Nothing here is
    /// validated, so an empty or null endpoint only shows up when the request using it is built.
    /// </summary>
    public class ApiConfiguration
    {
        public string BaseUrl { get; set; }
        /// <summary>
        /// Timeout in milliseconds, for example 30000 for thirty seconds.
        /// </summary>
        public int TimeoutMs { get; set; }
        public bool IgnoreSslErrors { get; set; }

        // Auth-related endpoints
        public string AuthSigninEndpoint { get; set; }
        /// <summary>
        /// Used only by the sign-in that moves an older token to the newer scheme, paired with
        /// APIRequestAuthMigrationSignin.
        /// </summary>
        public string AuthMigrationSigninEndpoint { get; set; } // V1.5 -> V2.1 인증 마이그레이션

        // License-related endpoints
        public string LicenseIssueEndpoint { get; set; }
        public string LicenseRefreshEndpoint { get; set; }

        // DrugDb update endpoint
        public string UpdateDbDrugEndpoint { get; set; }
        
        // User-related endpoints
        public string QueryUserInfoEndpoint { get; set; }

        // Dashboard endpoint
        public string DashboardEndpoint { get; set; }
        
        /// <summary>
        /// Logo and stamp images come back as APIResponseDownloadImage, which carries an ETAG for
        /// cache checks.
        /// </summary>
        public string QueryUserLogoImageEndpoint { get; set; }
        public string QueryUserStampImageEndpoint { get; set; }

        // Authentication endpoints
        public string AuthRalvitraTokensEndpoint { get; set; }
        public string AuthRefreshEndpoint { get; set; }
        
        // Network connectivity detection
        public string NetworkCheckIP { get; set; }
        
        // PersonalDbVersion (SHA1) related endpoints
        public string CheckPersonalDbEndpoint { get; set; }
        /// <summary>
        /// Called after CheckPersonalDbEndpoint reports a SHA1 that differs from the local copy.
        /// </summary>
        public string DownloadPersonalDbEndpoint { get; set; }
        
        // DrugInfo BLOB Image endpoint
        public string DrugInfoBlobImageEndpoint { get; set; }
        
        // HealthCheck endpoint
        public string HealthCheckEndpoint { get; set; }

        // Settings Sync endpoints
        public string SettingsSyncStatusEndpoint { get; set; }

        // Update Sync endpoints  
        public string UpdateSyncStatusEndpoint { get; set; }

        // PrintOptions endpoints
        public string PullPrintOptionsEndpoint { get; set; }

        // Device Registration endpoint
        public string DeviceRegistrationEndpoint { get; set; }

        // Device Release Version endpoint
        public string UpdateDeviceReleaseVersionEndpoint { get; set; }

        // Delta Changes endpoint
        public string DrugDbDeltaChangesEndpoint { get; set; }
        
        // DrugInfo BLOB Image by EdiCode endpoint  
        public string DrugInfoBlobImageByEdiCodeEndpoint { get; set; }
        
        // PrintLog endpoints
        public string PrintLogEndpoint { get; set; }
        /// <summary>
        /// The batch endpoint takes APIRequestPrintLogBatch and answers with per-item results and
        /// errors.
        /// </summary>
        public string PrintLogBatchEndpoint { get; set; }
    }
}
