/*
 * Keeps a component license and two kinds of tokens current through three independent refresh
 * cycles, each driven by a one-shot System.Threading.Timer that scheduling methods re-arm instead
 * of letting it run periodically. The license cycle starts in InitializeLicense, which loads or
 * issues a license token, validates it as a ComponentLicense and arms the license timer. The
 * access-token and authentication-token cycles start only when their Initialize methods are
 * called; they arm their timers five minutes before the JWT expiry read from settings and retry
 * after fixed delays on offline or unexpected failures. Each cycle pairs a busy flag with its own
 * single-slot SemaphoreSlim so that its runs do not overlap. Outcomes are published as status
 * events through the injected IRxEventHandler, and Dispose releases every timer and semaphore.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentModel.Events;
using AgentModel.Interfaces;
using AgentModel.Model.API.Responses.License;
using APIClient.Interfaces;
using NLog;
using Utils;
using BeltaDex.Security.Interfaces;

namespace BeltaDex.Security
{
    /// <summary>
    /// Tokens and the device ID are read from the settings provider on each run rather than cached,
    /// so a change made there is picked up by the next scheduling or refresh step; the only setting
    /// this class writes is the license token.
    /// </summary>
    public class TokenService : ITokenService, IDisposable
    {
        private readonly ILogger _logger;
        private readonly IUserSettingProvider _userSettingProvider;
        private readonly IRalviTraApiClient _apiClient;
        /// <summary>
        /// Null until InitializeLicense gets past its issue step. A successful refresh replaces it
        /// with a new instance, so callers that read it later see the refreshed license.
        /// </summary>
        private ComponentLicense _license;
        /// <summary>
        /// Created stopped in the constructor and armed only by ScheduleNextRefresh. Because its
        /// period is infinite, it fires once per arming, and a run that does not reach
        /// ScheduleNextRefresh leaves it stopped.
        /// </summary>
        private readonly Timer _refreshTimer;
        /// <summary>
        /// Set only while the semaphore is held. It lets a caller arriving during a run return at
        /// once instead of queueing behind the semaphore.
        /// </summary>
        private bool _isRefreshing;
        private readonly object _lockObject = new object();
        /// <summary>
        /// Count of one, so at most one access-token refresh runs the API call at a time. The
        /// authentication and license semaphores below follow the same pattern for their own
        /// cycles.
        /// </summary>
        private readonly SemaphoreSlim _accessTokenRefreshSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Null until InitializeAccessTokenRefresh runs, which is why Dispose uses a
        /// null-conditional call on it and on the authentication timer.
        /// </summary>
        private Timer _accessTokenRefreshTimer;
        private bool _isAccessTokenRefreshing;
        private readonly SemaphoreSlim _authenticationTokenRefreshSemaphore = new SemaphoreSlim(1, 1);
        private Timer _authenticationTokenRefreshTimer;
        private bool _isAuthenticationTokenRefreshing;
        private readonly SemaphoreSlim _refreshSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Receives every status event published by the three cycles; the class does not keep any
        /// subscriber list itself.
        /// </summary>
        private readonly IRxEventHandler _rxEventHandler;

        /// <summary>
        /// Starts the access-token cycle. It must run before any path that calls Change on the
        /// access timer, because that field is null until here.
        /// </summary>
        public void InitializeAccessTokenRefresh()
        {
            _logger.Info("Initializing access token refresh mechanism");

            // The timer starts stopped (infinite due time and period), so the first firing happens
            // only after the scheduling call below sets a due time.
            _accessTokenRefreshTimer = new Timer(
                async _ =>
                {
                    // The lambda is an async void timer callback, so this catch is what stops an
                    // exception from the refresh from escaping onto the thread pool.
                    try
                    {
                        await RefreshAccessTokenInternal();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Critical failure in timer callback");
                    }
                }, null, Timeout.Infinite, Timeout.Infinite);

            // Picks the first due time from the tokens currently in settings; if no time can be
            // worked out, the timer stays stopped.
            ScheduleNextAccessTokenRefresh();
            _logger.Info("Access token refresh mechanism initialized");
        }

        /// <summary>
        /// Chooses one of four outcomes: refresh in one second when only a refresh token exists, no
        /// scheduling when neither token exists, no scheduling when the expiry cannot be read, or a
        /// one-shot firing five minutes before expiry. Each call replaces any previous due time on
        /// the same timer.
        /// </summary>
        private void ScheduleNextAccessTokenRefresh()
        {
            _logger.Info("Scheduling next access token refresh");

            // Retrieve the access token from settings
            var accessToken = _userSettingProvider.GetAccessToken();
            var refreshToken = _userSettingProvider.GetRefreshToken();

            // A missing access token with a refresh token present means a new access token can
            // still be obtained, so it is fetched almost at once.
            if (string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(refreshToken))
            {
                _logger.Info("No access token found but refresh token exists, scheduling immediate refresh");
                // Schedule immediate refresh
                _accessTokenRefreshTimer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
                return;
            }

            // Because of the branch above, reaching this point with an empty access token means
            // the refresh token is empty as well, so nothing is scheduled.
            if (string.IsNullOrEmpty(accessToken))
            {
                _logger.Warn("No access token or refresh token found, cannot schedule refresh");
                return;
            }

            // Get the expiration time of the access token
            var expirationTime = JwtHelper.GetTokenExpirationInUtc(accessToken);
            // A null expiry from the JWT helper leaves the timer as it was. After a successful
            // refresh, that means no further automatic firing.
            if (!expirationTime.HasValue)
            {
                _logger.Warn("Could not determine access token expiration time, cannot schedule refresh");
                return;
            }

            // Calculate the next refresh time (5 minutes before expiration)
            var nextRefreshTime = expirationTime.Value.AddMinutes(-5) - DateTime.UtcNow;

            // If the time has already passed, schedule immediate refresh
            if (nextRefreshTime <= TimeSpan.Zero)
            {
                // Worked example: a token expiring 30 minutes from now gives 30 − 5 = 25 minutes;
                // one expiring 3 minutes from now gives −2 minutes, which is raised to one second
                // here because a negative due time is not a valid one-shot delay.
                _logger.Info("Access token is already near expiration, scheduling immediate refresh");
                nextRefreshTime = TimeSpan.FromSeconds(1);
            }

            _logger.Debug($"Access token expires at {expirationTime.Value} UTC");
            _logger.Debug($"Scheduling access token refresh in {nextRefreshTime.TotalMinutes:F1} minutes");

            // Configure the timer
            _accessTokenRefreshTimer.Change(nextRefreshTime, Timeout.InfiniteTimeSpan);

            // The due time was applied with an infinite period, so the timer fires once and then
            // waits for the next call to this method.
            _logger.Info("Access token refresh timer updated");
        }

        /// <summary>
        /// Runs one access-token refresh. Whether the timer is armed again depends on the result: a
        /// non-empty token reschedules from settings, offline retries in one minute, any other
        /// unexpected exception retries in five minutes, and an API error or an empty token does
        /// not call Change.
        /// </summary>
        private async Task RefreshAccessTokenInternal()
        {
            _logger.Info("Internal access token refresh started");

            // Early exit while another run holds the semaphore. A caller that checks between
            // WaitAsync and the flag being set still waits on the semaphore instead.
            if (_isAccessTokenRefreshing)
            {
                _logger.Info("Access token refresh already in progress, skipping");
                return;
            }

            _logger.Debug("Waiting for access token refresh semaphore");
            // Serialises runs, so two timer firings or a firing overlapping a reschedule never
            // call the refresh API at the same time.
            await _accessTokenRefreshSemaphore.WaitAsync();
            _logger.Debug("Access token refresh semaphore acquired");

            try
            {
                _isAccessTokenRefreshing = true;
                _logger.Info("Access token refresh in progress");

                // Retrieve the access token from settings
                var accessToken = _userSettingProvider.GetAccessToken();

                // Check if refresh token exists
                var refreshToken = _userSettingProvider.GetRefreshToken();
                // Without a refresh token the method returns before any API call or event, and the
                // timer is not re-armed.
                if (string.IsNullOrEmpty(refreshToken))
                {
                    _logger.Error("No refresh token found, cannot refresh access token");
                    return;
                }

                // API call to refresh access token
                try
                {
                    _logger.Info("Calling API to refresh access token");
                    // The call takes no token argument. The next expiry is read from settings by
                    // ScheduleNextAccessTokenRefresh, not from this result.
                    var newAccessToken = await _apiClient.RefreshTokenAsync();

                    // The success event is published as soon as the call returns, before the
                    // returned token is examined.
                    OnAccessRefreshTokenChanged(new AccessRefreshTokenStatusChangedEvent()
                    {
                        IsOffline = false,
                        Message = "Access Token refreshed successfully"
                    });

                    _logger.Info("Access token refresh API call successful");

                    // Only a non-empty AccessToken on the result leads to a reschedule; that
                    // reschedule reads the token from settings again to compute the next due time.
                    if (!string.IsNullOrEmpty(newAccessToken?.AccessToken))
                    {
                        _logger.Info("New access token received and saved");
                        ScheduleNextAccessTokenRefresh();
                    }
                    else
                    {
                        _logger.Warn("Received empty access token from refresh API");
                    }
                }
                catch (AgentModel.Model.API.Responses.Errors.OfflineException ex)
                {
                    _logger.Warn(ex, $"Access token refresh failed - offline: {ex.Message}");
                    // Offline failures retry after a fixed one-minute delay, replacing any due
                    // time set earlier, and then publish an event flagged as offline.
                    _accessTokenRefreshTimer.Change(
                        TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);

                    OnAccessRefreshTokenChanged(new AccessRefreshTokenStatusChangedEvent()
                    {
                        IsOffline = true,
                        Message = "Access Token refreshed failed due to Offline Exception",
                    });
                }
                catch (AgentModel.Model.API.Responses.Errors.APIResponseException ex)
                {
                    _logger.Warn(ex, $"Access token refresh failed - API error: {ex.Message}");
                    // This branch publishes an event but does not change the timer's due time.
                    OnAccessRefreshTokenChanged(new AccessRefreshTokenStatusChangedEvent()
                    {
                        IsOffline = false,
                        Message = "Access Token refreshed failed due to API Error",
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Access token refresh failed: {ex.Message}");
                    // Unexpected failures use a longer five-minute retry than the offline case.
                    _accessTokenRefreshTimer.Change(
                        TimeSpan.FromMinutes(5), Timeout.InfiniteTimeSpan);
                    OnAccessRefreshTokenChanged(new AccessRefreshTokenStatusChangedEvent()
                    {
                        IsOffline = false,
                        Message = "Access Token refreshed failed due to Unhandled Exception",
                    });
                }
            }
            finally
            {
                // Runs on every exit, including the early return for a missing refresh token, so
                // the flag and semaphore are always reset for the next firing.
                _isAccessTokenRefreshing = false;
                _logger.Debug("Access token refresh completed, releasing semaphore");
                _accessTokenRefreshSemaphore.Release();
                _logger.Debug("Access token refresh semaphore released");
            }
        }

        /// <summary>
        /// Each dependency is required. The license timer is built here in the stopped state, so
        /// nothing runs until InitializeLicense or RefreshLicense is called.
        /// </summary>
        public TokenService(
            ILogger logger,
            IUserSettingProvider userSettingProvider,
            IRalviTraApiClient apiClient, 
            IRxEventHandler rxEventHandler)
        {
            // A null argument throws ArgumentNullException with that parameter's name before any
            // field is used or the timer is created.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _userSettingProvider = userSettingProvider ?? throw new ArgumentNullException(nameof(userSettingProvider));
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _rxEventHandler = rxEventHandler ?? throw new ArgumentNullException(nameof(rxEventHandler));

            _logger.Info("LicenseService constructor called");

            // Create timer without starting it (infinite due time and period prevent automatic firing)
            _refreshTimer = new Timer(
                async _ => await RefreshLicenseInternal(),
                null,
                Timeout.Infinite,
                Timeout.Infinite);

            _logger.Info("License refresh timer initialized");
        }

        /// <summary>
        /// Returns true only when a license is loaded or issued, passes validation and has its
        /// refresh scheduled. Every false path first publishes a LicenseStatusChangedEvent with
        /// IsValid false, and exceptions from any step are caught and reported rather than thrown.
        /// </summary>
        public async Task<bool> InitializeLicense()
        {
            try
            {
                _logger.Info("Initializing license...");

                // Retrieve license token and device ID from settings
                _logger.Info("Retrieving license token and device ID from settings");
                // The device ID is used both to build the license and to request a new one from
                // the API.
                var licenseToken = _userSettingProvider.GetLicenseToken();
                var deviceId = _userSettingProvider.GetDeviceId();

                _logger.Debug($"Device ID: {deviceId}");
                _logger.Debug($"License token exists: {!string.IsNullOrEmpty(licenseToken)}");

                // Retrieve public key
                _logger.Info("Retrieving public key from settings");
                // The public key is passed to each ComponentLicense built here, together with the
                // token and device ID.
                var publicKey = _userSettingProvider.GetPublicKey();
                _logger.Debug($"Public key exists: {!string.IsNullOrEmpty(publicKey)}");

                // Check if a license already exists
                var hasExistingLicense = !string.IsNullOrEmpty(licenseToken);

                // If license exists and is valid, use it
                if (hasExistingLicense)
                {
                    _logger.Debug("Existing license token found. Checking license status...");
                    var license =
                        new ComponentLicense(licenseToken, deviceId, publicKey, _logger);
                    // Only expiry leads to a new license being issued. An unexpired token that
                    // fails validation is kept and is rejected by the IsValid check further down.
                    if (license.GetRemainingDays() <= 0) // Check if license has expired
                    {
                        _logger.Warn("Existing license has expired. Requesting new license...");
                        hasExistingLicense = false;
                    }
                }

                // If license doesn't exist or has expired, request a new one
                if (!hasExistingLicense)
                {
                    // The log text tells the two causes apart by whether a token was found at all.
                    _logger.Info(string.IsNullOrEmpty(licenseToken)
                        ? "No license token found. Requesting new license..."
                        : "License has expired. Requesting new license...");

                    try
                    {
                        _logger.Info($"Issuing new license for device ID: {deviceId}");
                        // Each of the three catch blocks below returns false. Each reports the
                        // failure through a status event, with IsOffline true only for
                        // OfflineException.
                        var newLicense = await _apiClient.IssueLicenseAsync(deviceId);
                        _logger.Info("License issue API call successful");

                        licenseToken = newLicense?.LicenseToken;
                        // The token is saved even when the response or its token is null, so the
                        // stored token then matches what the license below is built from.
                        _userSettingProvider.SetLicenseToken(licenseToken);
                        _logger.Info("New license token obtained and saved to settings");
                        _logger.Debug($"New license token length: {licenseToken?.Length ?? 0}");
                    }
                    catch (AgentModel.Model.API.Responses.Errors.OfflineException ex)
                    {
                        _logger.Warn(ex, $"Failed to issue license - offline: {ex.Message}");
                        _logger.Debug($"Offline exception details: {ex}");
                        OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                        {
                            IsValid = false,
                            IsOffline = true,
                            Message = ex.Message
                        });
                        _logger.Info("License status changed event fired - offline");
                        return false;
                    }
                    catch (AgentModel.Model.API.Responses.Errors.APIResponseException ex)
                    {
                        _logger.Warn(ex, $"Failed to issue license - API error: {ex.Message}");
                        _logger.Debug($"API response exception details: {ex}");
                        OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                        {
                            IsValid = false,
                            IsOffline = false,
                            Message = ex.Message
                        });
                        _logger.Info("License status changed event fired - API error");
                        return false;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, $"Failed to issue license: {ex.Message}");
                        _logger.Debug($"Exception details: {ex}");
                        OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                        {
                            IsValid = false,
                            IsOffline = false,
                            Message = ex.Message
                        });
                        _logger.Info("License status changed event fired - general error");
                        return false;
                    }
                }

                // Built from either the stored token or the newly issued one. If the constructor
                // throws, the outer catch reports it.
                _logger.Info("Creating ComponentLicense instance");
                _license =
                    new ComponentLicense(licenseToken, deviceId, publicKey, _logger);
                _logger.Info("ComponentLicense instance created");

                // Initial validation
                if (!_license.IsValid)
                {
                    // An invalid license stays in _license, so IsLicenseValid and GetLicenseStatus
                    // report it as invalid, and the refresh timer is not armed.
                    _logger.Warn("License validation failed");
                    _logger.Debug("License is invalid after initialization");
                    OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                    {
                        IsValid = false,
                        IsOffline = false,
                        Message = "License validation failed"
                    });
                    _logger.Info("License status changed event fired - validation failed");
                    return false;
                }

                _logger.Info("Scheduling next license refresh");
                // Arms the license timer only after validation has passed, so automatic refreshes
                // start from a license known to be valid.
                ScheduleNextRefresh();
                _logger.Info("Next license refresh scheduled");

                var remainingDays = _license.GetRemainingDays();
                _logger.Info($"License initialized successfully. Expires in {remainingDays:F1} days");
                _logger.Debug($"License expiration date: {DateTime.Now.AddDays(remainingDays)}");

                // The success message carries the remaining days with one decimal, for example
                // 29.5 days.
                OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                {
                    IsValid = true,
                    IsOffline = false,
                    Message = $"License initialized successfully. Expires in {remainingDays:F1} days"
                });
                _logger.Info("License status changed event fired - initialization successful");

                return true;
            }
            catch (Exception ex)
            {
                // Also catches exceptions thrown while building the license or reading settings,
                // so the caller always gets a bool instead of an exception.
                _logger.Error(ex, $"License initialization failed: {ex.Message}");
                _logger.Debug($"Exception stack trace: {ex.StackTrace}");
                OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                {
                    IsValid = false,
                    IsOffline = false,
                    Message = $"License initialization failed: {ex.Message}"
                });
                _logger.Info("License status changed event fired - initialization exception");
                return false;
            }
        }

        /// <summary>
        /// Shares the same guard and semaphore as the timer path, so it returns false without
        /// calling the API when a refresh is already running.
        /// </summary>
        public async Task<bool> RefreshLicense()
        {
            _logger.Info("Manual license refresh requested");
            return await RefreshLicenseInternal();
        }

        /// <summary>
        /// False until a license exists, so calling this before InitializeLicense is not an error.
        /// </summary>
        public bool IsLicenseValid()
        {
            var isValid = _license?.IsValid ?? false;
            _logger.Debug($"License validity checked: {isValid}");
            return isValid;
        }

        /// <summary>
        /// Returns 0 when no license exists, which matches the expired case in the checks elsewhere
        /// in this class.
        /// </summary>
        public double GetRemainingDays()
        {
            var days = _license?.GetRemainingDays() ?? 0;
            _logger.Debug($"License remaining days: {days:F1}");
            return days;
        }

        /// <summary>
        /// Returns user-facing text picked by the first matching case in this order: no license,
        /// invalid license, no days left, otherwise the remaining days with one decimal.
        /// </summary>
        public string GetLicenseStatus()
        {
            _logger.Debug("Getting license status text");

            // Checked first so the later member accesses never run on a null license.
            if (_license == null)
            {
                _logger.Debug("License status: not initialized");
                return "라이센스가 초기화되지 않았습니다.";
            }

            if (!_license.IsValid)
            {
                _logger.Debug("License status: invalid");
                return "라이센스가 유효하지 않습니다.";
            }

            var remainingDays = _license.GetRemainingDays();
            _logger.Debug($"License remaining days for status: {remainingDays:F1}");

            // Zero counts as expired here, matching the "<= 0" test in IsLicenseExpired and
            // InitializeLicense.
            if (remainingDays <= 0)
            {
                _logger.Debug("License status: expired");
                return "라이센스가 만료되었습니다.";
            }

            _logger.Debug($"License status: {remainingDays:F1} days remaining");
            return $"라이센스 만료까지 {remainingDays:F1}일 남았습니다.";
        }

        /// <summary>
        /// Sets the next one-shot firing of the license timer from two settings and the current
        /// remaining days. Each call replaces the previous due time.
        /// </summary>
        private void ScheduleNextRefresh()
        {
            // A null license leaves the timer stopped.
            if (_license == null)
            {
                _logger.Warn("Cannot schedule refresh: license is null");
                return;
            }

            _logger.Info("Calculating next refresh interval");
            // Use the refresh period from settings
            var intervalMinutes = _userSettingProvider.GetLicenseUpdatePeriodMin();
            // The threshold is in days and is compared with the fractional remaining days below.
            var checkThreshold = _userSettingProvider.GetLicenseCheckRemainDay();
            var remainingDays = _license.GetRemainingDays();

            _logger.Debug($"License refresh period: {intervalMinutes} minutes");
            _logger.Debug($"License check threshold: {checkThreshold} days");
            _logger.Debug($"License remaining days: {remainingDays:F1}");

            TimeSpan nextInterval;

            // More frequent refresh if license is close to expiration
            if (remainingDays < checkThreshold)
            {
                // Worked example: with a threshold of 7 and 3.5 days remaining, 3.5 < 7, so the
                // license is refreshed every 10 seconds until the remaining days reach the
                // threshold again.
                nextInterval = TimeSpan.FromSeconds(10); // 10 seconds
                _logger.Info(
                    $"License expiring soon ({remainingDays:F1} days). Scheduling refresh in 10 seconds");
            }
            else
            {
                // Worked example: with 30 days remaining, a threshold of 7 and a period setting of
                // 60, the next refresh runs in 60 minutes, logged as 1.0 hours.
                nextInterval = TimeSpan.FromMinutes(intervalMinutes);
                _logger.Info(
                    $"Scheduling next license refresh in {nextInterval.TotalHours:F1} hours ({nextInterval.TotalMinutes:F0} minutes)");
            }

            _logger.Debug($"Setting timer for {nextInterval.TotalMilliseconds:F0} ms");
            // An infinite period keeps this one-shot, so the timer fires again only after a later
            // run calls this method.
            _refreshTimer.Change(nextInterval, Timeout.InfiniteTimeSpan);
            _logger.Info("Refresh timer updated");
        }

        /// <summary>
        /// Refreshes the license through the API and returns true when the API call succeeds and
        /// any new license is valid. It publishes a status event for a missing token, an expired or
        /// absent license, an invalid new license and an offline failure. Any other exception is
        /// only logged.
        /// </summary>
        private async Task<bool> RefreshLicenseInternal()
        {
            _logger.Info("Internal license refresh started");

            // A skip returns false, so a manual RefreshLicense that overlaps a timer run reports
            // failure without waiting.
            if (_isRefreshing)
            {
                _logger.Info("License refresh already in progress, skipping");
                return false;
            }

            _logger.Debug("Waiting for refresh semaphore");
            // Serialises refreshes, so _license is replaced by at most one run at a time.
            await _refreshSemaphore.WaitAsync();
            _logger.Debug("Refresh semaphore acquired");

            try
            {
                _isRefreshing = true;
                _logger.Info("License refresh in progress");

                // Retrieve device ID and license token from settings
                _logger.Debug("Retrieving device ID and license token");
                var deviceId = _userSettingProvider.GetDeviceId();
                var licenseToken = _userSettingProvider.GetLicenseToken();

                _logger.Debug($"Device ID: {deviceId}");
                _logger.Debug($"License token exists: {!string.IsNullOrEmpty(licenseToken)}");

                // Checked against settings, not against _license, so a token removed from settings
                // stops the refresh even while a license object exists.
                if (string.IsNullOrEmpty(licenseToken))
                {
                    _logger.Error("No license token found for refresh");
                    OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                    {
                        IsValid = false,
                        IsOffline = false,
                        Message = "No license token found for refresh"
                    });
                    _logger.Info("License status changed event fired - no token");
                    return false;
                }

                // Check if current license has expired
                if (IsLicenseExpired())
                {
                    // IsLicenseExpired returns true when _license is null, so past this check
                    // _license is non-null, which the lock further down relies on. An expired
                    // license is never sent for refresh; the method returns false and does not
                    // re-arm the timer.
                    _logger.Warn("License is expired, cannot refresh");
                    OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                    {
                        IsValid = false,
                        IsOffline = false,
                        Message = "License token expired"
                    });
                    _logger.Info("License status changed event fired - expired");
                    return false;
                }

                // API call to refresh license
                try
                {
                    _logger.Info("Calling API to refresh license");
                    // Sends the device ID with the current stored token. Each catch below returns
                    // false without calling ScheduleNextRefresh.
                    var result = await _apiClient.RefreshLicenseAsync(deviceId, licenseToken);
                    _logger.Info("License refresh API call successful");

                    // An empty or missing token in the result keeps the current license and still
                    // counts as success, so the method reschedules and returns true.
                    var newLicenseToken = result?.LicenseToken;
                    _logger.Debug($"New license token received, length: {newLicenseToken?.Length ?? 0}");

                    // Update license
                    if (!string.IsNullOrEmpty(newLicenseToken))
                    {
                        _logger.Info("Saving new license token to settings");
                        _userSettingProvider.SetLicenseToken(newLicenseToken);

                        // Recreate license from new token
                        _logger.Info("Recreating license with new token");
                        // A new ComponentLicense is built from the refreshed token and the public
                        // key read from settings at this moment, then stored in _license.
                        lock (_license)
                        {
                            _logger.Debug("Acquired lock on license object");
                            var publicKey = _userSettingProvider.GetPublicKey();
                            _license = new ComponentLicense(newLicenseToken, deviceId, publicKey, _logger);
                            _logger.Debug("License object recreated");
                        }

                        _logger.Info("License update complete");
                        _logger.Info("License reloaded");

                        // The new token is already saved to settings at this point, so a failed
                        // validation leaves that token stored, returns false and does not re-arm
                        // the timer.
                        if (!_license.IsValid)
                        {
                            _logger.Warn("Refreshed license validation failed");
                            _logger.Debug("New license is invalid after refresh");
                            OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                            {
                                IsValid = false,
                                IsOffline = false,
                                Message = "Refreshed license validation failed"
                            });
                            _logger.Info("License status changed event fired - validation failed after refresh");
                            return false;
                        }

                        _logger.Info($"License refreshed successfully. Expires in {_license.GetRemainingDays():F1} days");
                    }

                    // Reached both after a valid new license and when no new token was returned.
                    // The interval is computed from whichever license _license now holds.
                    _logger.Info("Scheduling next license refresh after successful refresh");
                    ScheduleNextRefresh();
                    return true;
                }
                catch (AgentModel.Model.API.Responses.Errors.OfflineException ex)
                {
                    _logger.Warn(ex, $"License refresh failed - offline: {ex.Message}");
                    _logger.Debug($"Offline exception details: {ex}");
                    // Publishes a status event for the offline failure; note that IsOffline is set
                    // to false in this event.
                    OnLicenseStatusChanged(new LicenseStatusChangedEvent()
                    {
                        IsValid = false,
                        IsOffline = false,
                        Message = "Token License refresh failed due to offline"
                    });
                    _logger.Info("License status changed event fired - offline during refresh");
                    return false;
                }
                catch (Exception ex)
                {
                    // Other failures are only logged; no event is published and the timer is not
                    // re-armed here.
                    _logger.Error(ex, $"License update exception: {ex.Message}");
                    _logger.Debug($"Exception details: {ex}");
                    return false;
                }
            }
            finally
            {
                // Runs on every return path, including the early status-event returns, so the next
                // firing is not blocked.
                _isRefreshing = false;
                _logger.Debug("License refresh completed, releasing semaphore");
                _refreshSemaphore.Release();
                _logger.Debug("Refresh semaphore released");
            }
        }

        /// <summary>
        /// Logs the event fields at debug level, then forwards the event to the shared event
        /// handler. The license paths in this class publish through this method.
        /// </summary>
        private void OnLicenseStatusChanged(LicenseStatusChangedEvent eventArg)
        {
            _logger.Debug($"Firing license status changed event: Valid={eventArg.IsValid}, Offline={eventArg.IsOffline}, Message={eventArg.Message}");
            _rxEventHandler.InvokeLicenseStatusChanged(eventArg);
        }
        /// <summary>
        /// The access-token cycle publishes its success and failure events through this method.
        /// </summary>
        private void OnAccessRefreshTokenChanged(AccessRefreshTokenStatusChangedEvent eventArg)
        {
            _logger.Debug($"Firing access/refresh token status changed event: Offline={eventArg.IsOffline}, Message={eventArg.Message}");
            _rxEventHandler.InvokeAccessRefreshTokenStatusChanged(eventArg);
        }

        /// <summary>
        /// Treats a missing or invalid license as expired, as well as one with zero or fewer
        /// remaining days. RefreshLicenseInternal uses this to decide whether it may call the API.
        /// </summary>
        public bool IsLicenseExpired()
        {
            _logger.Debug("Checking if license is expired");

            if (_license == null)
            {
                _logger.Debug("License is expired: license is null");
                return true;
            }

            if (!_license.IsValid)
            {
                _logger.Debug("License is expired: license is invalid");
                return true;
            }

            var remaining = _license.GetRemainingDays();
            var expired = remaining <= 0;
            _logger.Debug($"License remaining days: {remaining:F1}, is expired: {expired}");
            return expired;
        }

        /// <summary>
        /// Starts the authentication-token cycle, which works like the access-token cycle but needs
        /// no refresh token and sends the device ID to get a token. It must run before anything
        /// that calls Change on the authentication timer.
        /// </summary>
        public void InitializeAuthenticationTokenRefresh()
        {
            _logger.Info("Initializing authentication token refresh mechanism");

            // Created stopped, like the access timer, so the first firing comes from the
            // scheduling call below.
            _authenticationTokenRefreshTimer = new Timer(
                async _ =>
                {
                    try
                    {
                        await RefreshAuthenticationTokenInternal();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Unhandled exception in authentication token timer callback");
                        // Flushes NLog so that the error written just above reaches its targets
                        // right away, even if the process ends soon after.
                        NLog.LogManager.Flush();
                    }
                }, null, Timeout.Infinite, Timeout.Infinite);

            ScheduleNextAuthenticationTokenRefresh();
            _logger.Info("Authentication token refresh mechanism initialized");
        }

        /// <summary>
        /// Uses the same five-minutes-before-expiry rule and one-second minimum as the access-token
        /// scheduler, reading the authentication token from settings.
        /// </summary>
        private void ScheduleNextAuthenticationTokenRefresh()
        {
            _logger.Info("Scheduling next authentication token refresh");

            // Retrieve the authentication token from settings
            var authToken = _userSettingProvider.GetAuthenticationToken();

            // An empty token schedules a fetch in one second; unlike the access-token path, no
            // refresh token is checked first.
            if (string.IsNullOrEmpty(authToken))
            {
                _logger.Info("No authentication token found but refresh token exists, scheduling immediate refresh");
                // Schedule immediate refresh
                _authenticationTokenRefreshTimer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
                return;
            }

            // Get the expiration time of the authentication token
            var expirationTime = JwtHelper.GetTokenExpirationInUtc(authToken);
            // If the expiry cannot be read, the timer keeps its current state, so after a firing
            // it stays stopped.
            if (!expirationTime.HasValue)
            {
                _logger.Warn("Could not determine authentication token expiration time, cannot schedule refresh");
                return;
            }

            // Calculate the next refresh time (5 minutes before expiration)
            var nextRefreshTime = expirationTime.Value.AddMinutes(-5) - DateTime.UtcNow;

            // If the time has already passed, schedule immediate refresh
            if (nextRefreshTime <= TimeSpan.Zero)
            {
                // Worked example: a token expiring 4 minutes from now gives −1 minute, which is
                // raised to one second.
                _logger.Info("Authentication token is already near expiration, scheduling immediate refresh");
                nextRefreshTime = TimeSpan.FromSeconds(1);
            }

            _logger.Debug($"Authentication token expires at {expirationTime.Value} UTC");
            _logger.Debug($"Scheduling authentication token refresh in {nextRefreshTime.TotalMinutes:F1} minutes");

            // Configure the timer
            _authenticationTokenRefreshTimer.Change(nextRefreshTime, Timeout.InfiniteTimeSpan);

            _logger.Info("Authentication token refresh timer updated");
        }

        /// <summary>
        /// Runs one authentication-token request. The retry delays match the access-token cycle:
        /// one minute when offline and five minutes for unexpected exceptions. API errors and an
        /// empty result leave the timer without a new due time.
        /// </summary>
        private async Task RefreshAuthenticationTokenInternal()
        {
            _logger.Info("Internal authentication token refresh started");

            // Same early-exit rule as the access-token flag; the semaphore below covers callers
            // that pass this check at the same moment.
            if (_isAuthenticationTokenRefreshing)
            {
                _logger.Info("Authentication token refresh already in progress, skipping");
                return;
            }

            _logger.Debug("Waiting for authentication token refresh semaphore");
            await _authenticationTokenRefreshSemaphore.WaitAsync();
            _logger.Debug("Authentication token refresh semaphore acquired");

            try
            {
                _isAuthenticationTokenRefreshing = true;
                _logger.Info("Authentication token refresh in progress");

                // Retrieve the authentication token from settings
                var authToken = _userSettingProvider.GetAuthenticationToken();

                // API call to refresh authentication token
                try
                {
                    _logger.Info("Calling API to refresh authentication token");
                    var deviceId = _userSettingProvider.GetDeviceId();
                    // The result is a string. The next expiry is not computed from this value; the
                    // reschedule reads the token from settings.
                    var newAuthToken = await _apiClient.AuthRalviTraTokensAsync(deviceId);

                    // Published before the returned value is checked, so an empty result is still
                    // reported as a success.
                    OnAuthenticationTokenChanged(new AuthenticationTokenStatusChangedEvent()
                    {
                        IsOffline = false,
                        Message = "Authentication Token refreshed successfully"
                    });

                    _logger.Info("Authentication token refresh API call successful");

                    // Only a non-empty result reschedules from settings; an empty one is logged
                    // and leaves the timer unarmed.
                    if (!string.IsNullOrEmpty(newAuthToken))
                    {
                        _logger.Info("New authentication token received and saved");
                        ScheduleNextAuthenticationTokenRefresh();
                    }
                    else
                    {
                        _logger.Warn("Received empty authentication token from refresh API");
                    }
                }
                catch (AgentModel.Model.API.Responses.Errors.OfflineException ex)
                {
                    _logger.Warn(ex, $"Authentication token refresh failed - offline: {ex.Message}");
                    // Replaces any earlier due time with a one-minute retry before publishing the
                    // offline event.
                    _authenticationTokenRefreshTimer.Change(
                        TimeSpan.FromMinutes(1), Timeout.InfiniteTimeSpan);
                    OnAuthenticationTokenChanged(new AuthenticationTokenStatusChangedEvent()
                    {
                        IsOffline = true,
                        Message = "Authentication Token refreshed failed due to Offline Exception",
                    });
                }
                catch (AgentModel.Model.API.Responses.Errors.APIResponseException ex)
                {
                    _logger.Warn(ex, $"Authentication token refresh failed - API error: {ex.Message}");
                    // Publishes the API-error event without changing the timer's due time.
                    OnAuthenticationTokenChanged(new AuthenticationTokenStatusChangedEvent()
                    {
                        IsOffline = false,
                        Message = "Authentication Token refreshed failed due to API Error",
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Authentication token refresh failed: {ex.Message}");
                    // Unexpected errors retry after five minutes, five times longer than the
                    // offline retry.
                    _authenticationTokenRefreshTimer.Change(
                        TimeSpan.FromMinutes(5), Timeout.InfiniteTimeSpan);
                    OnAuthenticationTokenChanged(new AuthenticationTokenStatusChangedEvent()
                    {
                        IsOffline = false,
                        Message = "Authentication Token refreshed failed due to Unhandled Exception",
                    });
                }
            }
            finally
            {
                // Runs on every exit path, so a failed run never leaves the flag set or the
                // semaphore taken.
                _isAuthenticationTokenRefreshing = false;
                _logger.Debug("Authentication token refresh completed, releasing semaphore");
                _authenticationTokenRefreshSemaphore.Release();
                _logger.Debug("Authentication token refresh semaphore released");
            }
        }

        /// <summary>
        /// Logs the event fields at debug level, then forwards them to the shared event handler;
        /// only the authentication-token cycle calls it.
        /// </summary>
        private void OnAuthenticationTokenChanged(AuthenticationTokenStatusChangedEvent eventArg)
        {
            _logger.Debug($"Firing authentication token status changed event: Offline={eventArg.IsOffline}, Message={eventArg.Message}");
            _rxEventHandler.InvokeAuthenticationTokenStatusChanged(eventArg);
        }

        /// <summary>
        /// Disposes the timers before the semaphores their callbacks use. The null-conditional
        /// calls cover the access and authentication timers, which exist only after their
        /// Initialize methods have run.
        /// </summary>
        public void Dispose()
        {
            _refreshTimer?.Dispose();
            _accessTokenRefreshTimer?.Dispose();
            _authenticationTokenRefreshTimer?.Dispose();
            _accessTokenRefreshSemaphore?.Dispose();
            _authenticationTokenRefreshSemaphore?.Dispose();
            _refreshSemaphore?.Dispose();
        }
    }
}
