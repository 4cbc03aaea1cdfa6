/*
 * Keeps one SignalR hub connection for the agent and turns server pushes into sync runs.
 * StartAsync builds the connection from user settings through the factory, registers the hub
 * handlers and connection events, starts it, joins the device's group and then calls
 * OnProcessSyncAsync once. Message handlers pass their text to HandleMessage, which parses the
 * JSON and runs OnProcessSyncAsync for deviceSync actions, skipping a UUID whose sync is still
 * running. StopAsync, Stop and RestartAsync tear the connection down. Handlers read the shared
 * _connection field, so they copy it to a local and tolerate null after a stop.
 */
using AgentModel.Interfaces;
using AgentModel.Model;
using AgentModel.Model.API.Responses.Errors;
using AgentModel.Model.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using NLog;
using SignalRClientCore.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace SignalRClientCore
{
    public class SignalRClientService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IUserSettingProvider _userSettingProvider;
        private readonly ISignalRConnectionFactory _connectionFactory;
        /// <summary>
        /// Replaced by each StartAsync and cleared by a successful StopAsync. Handlers read it at
        /// call time, not at registration.
        /// </summary>
        private ISignalRConnection _connection;
        /// <summary>
        /// Runs after a successful start, after each reconnect and for each accepted deviceSync
        /// message. These triggers are not serialized against each other, so the callback can
        /// overlap with itself.
        /// </summary>
        public Func<Task> OnProcessSyncAsync { get; set; }
        /// <summary>
        /// Used as a set of UUIDs whose sync is currently running; the byte value is always 0.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _processingSyncRequests = new ConcurrentDictionary<string, byte>();
        private readonly object _lock = new object();

        public SignalRClientService(
            IUserSettingProvider userSettingProvider,
            ISignalRConnectionFactory connectionFactory)
        {
            _userSettingProvider = userSettingProvider;
            _connectionFactory = connectionFactory;
        }

        public async Task StartAsync()
        {
            logger.Info("[SignalR Client] Starting SignalR client...");

            // BuildConnection runs outside the try below. An invalid directly entered server URL
            // therefore makes StartAsync throw InvalidDirectlyInputAPIServerUrlException, while
            // start, join and sync failures are only logged.
            _connection = BuildConnection();

            // The three message handlers use the Func overloads that return Task, so the client
            // library awaits HandleMessage. Only the message text is passed on.
            _connection.On<string, string, DateTime>("ReceiveMessage", async (connectionId, message, timestamp) =>
            {
                await HandleMessage("ReceiveMessage", message);
            });

            _connection.On<string, string, string, DateTime>("ReceiveGroupMessage", async (connectionId, groupName, message, timestamp) =>
            {
                await HandleMessage("ReceiveGroupMessage", message);
            });

            _connection.On<string, string, DateTime>("ReceivePrivateMessage", async (connectionId, message, timestamp) =>
            {
                await HandleMessage("ReceivePrivateMessage", message);
            });

            // This async lambda is typed as Action, so the library cannot await it, and every
            // failure has to be caught inside it. Only the first array element is used, converted
            // with ToString, and blank text is ignored.
            Action<object[]> receiveSyncMessageHandler = async (args) =>
            {
                try
                {
                    var message = args != null && args.Length > 0
                        ? args[0]?.ToString()
                        : string.Empty;

                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        await HandleMessage("ReceiveSyncMessage", message);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error handling ReceiveSyncMessage");
                }
            };

            // If the server's argument cannot be bound to object[], the client library logs a
            // binding error for ReceiveSyncMessage. MaskingLogger writes that error as a warning.
            _connection.On<object[]>("ReceiveSyncMessage", receiveSyncMessageHandler);

            // The user and group notifications below are logged only when their connection id
            // matches this client's own, compared case-insensitively. Ids and group names are
            // masked before logging.
            _connection.On<string>("UserConnected", (connectionId) =>
            {
                var connection = _connection;
                if (connection == null)
                    return;

                if (string.Equals(connectionId, connection.ConnectionId, StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info($"[SignalR Client] User Connected: {MaskSensitiveValue(connectionId)}");
                }
            });

            _connection.On<string>("UserDisconnected", (connectionId) =>
            {
                var connection = _connection;
                if (connection == null)
                    return;

                if (string.Equals(connectionId, connection.ConnectionId, StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info($"[SignalR Client] User Disconnected: {MaskSensitiveValue(connectionId)}");
                }
            });

            // Only logs and waits 2 s; it does not build or start a new connection. After a final
            // close the client stays down until StartAsync or RestartAsync is called.
            _connection.Closed += async (error) =>
            {
                logger.Warn("[SignalR Client] Connection closed.");

                if (error != null)
                {
                    logger.Warn(error, "[SignalR Client] Connection closed due to error.");
                }

                await Task.Delay(2000);
            };

            _connection.Reconnecting += (error) =>
            {
                logger.Warn(error, "SignalR reconnecting...");
                return Task.CompletedTask;
            };

            // After an automatic reconnect, the device group is joined again on the current
            // connection and OnProcessSyncAsync runs, as after the first start. All exceptions are
            // caught and logged, so the handler's task always completes normally.
            _connection.Reconnected += async (connectionId) =>
            {
                try
                {
                    logger.Info("SignalR reconnected.");

                    var connection = _connection;
                    if (connection == null)
                        return;

                    await JoinGroupAsync(connection);

                    if (OnProcessSyncAsync != null)
                    {
                        await OnProcessSyncAsync.Invoke();
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    logger.Warn(ex, "SignalR connection was already disposed during Reconnected handling.");
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Error occurred during SignalR reconnection handling.");
                }
            };

            _connection.On<string, string>("UserJoinedGroup", (connectionId, groupName) =>
            {
                var connection = _connection;
                if (connection == null)
                    return;

                if (string.Equals(connectionId, connection.ConnectionId, StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info($"[SignalR Client] UserJoinedGroup: ConnectionId={MaskSensitiveValue(connectionId)}, GroupName={MaskSensitiveValue(groupName)}");
                }
            });

            _connection.On<string, string>("UserLeftGroup", (connectionId, groupName) =>
            {
                var connection = _connection;
                if (connection == null)
                    return;

                if (string.Equals(connectionId, connection.ConnectionId, StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info($"[SignalR Client] UserLeftGroup: ConnectionId={MaskSensitiveValue(connectionId)}, GroupName={MaskSensitiveValue(groupName)}");
                }
            });

            // Payloads for other connection ids are ignored, and the user fields are masked before
            // logging.
            _connection.On<SignalRUserAuthenticatedMessage>("UserAuthenticated", (msg) =>
            {
                if (msg == null)
                {
                    logger.Info("[SignalR Client] UserAuthenticated payload is null");
                    return;
                }

                var deviceId = _userSettingProvider?.GetDeviceId();

                if (!string.Equals(msg.ConnectionId, _connection?.ConnectionId,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var userId = MaskSensitiveValue(msg.UserId);
                var email = MaskSensitiveValue(msg.Email);
                var displayName = MaskSensitiveValue(msg.DisplayName);
                var connectionId = MaskSensitiveValue(msg.ConnectionId);

                logger.Info($"[SignalR Client] My UserAuthenticated: UserId={userId}, Email={email}, DisplayName={displayName}, ConnectionId={connectionId}");
            });

            try
            {
                // The order matters: the group can only be joined on a started connection, and
                // sync runs after the join.
                await _connection.StartAsync();

                await JoinGroupAsync(_connection);

                if (OnProcessSyncAsync != null)
                {
                    await OnProcessSyncAsync.Invoke();
                }

                logger.Info("[SignalR Client] Connected to SignalR server.");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[SignalR Client] Failed to start SignalR connection.");
            }
        }

        /// <summary>
        /// Sends only while the connection is Connected; otherwise it logs a warning and returns
        /// without throwing. Exceptions from the invocation itself propagate to the caller.
        /// </summary>
        public async Task SendMessageAsync(string method, string message)
        {
            if (_connection != null && _connection.State == HubConnectionState.Connected)
            {
                await _connection.InvokeAsync(method, message);
                logger.Info($"[SignalR Client] Sent message via method '{method}': {message}");
            }
            else
            {
                logger.Warn("[SignalR Client] Cannot send message. Connection is not active.");
            }
        }

        /// <summary>
        /// Stops, then disposes, the current connection, tolerating ObjectDisposedException from
        /// either step. Other exceptions propagate and leave _connection assigned. On success the
        /// field is cleared, so handlers return early and SendMessageAsync refuses to send.
        /// </summary>
        public async Task StopAsync()
        {
            var connection = _connection;
            if (connection == null)
                return;

            try
            {
                await connection.StopAsync();
            }
            catch (ObjectDisposedException ex)
            {
                logger.Warn(ex, "[SignalR Client] Connection already disposed during StopAsync.");
            }

            try
            {
                await connection.DisposeAsync();
            }
            catch (ObjectDisposedException ex)
            {
                logger.Warn(ex, "[SignalR Client] Connection already disposed during DisposeAsync.");
            }

            _connection = null;
            logger.Info("[SignalR Client] Connection stopped.");
        }

        /// <summary>
        /// Tears down the old connection and calls StartAsync, which replaces _connection with a
        /// new one. Stop errors are ignored so that disposal still runs. A disposal failure or a
        /// URL error from StartAsync is logged and rethrown. Because StartAsync only logs start
        /// failures, a normal return does not mean the new connection is connected.
        /// </summary>
        public async Task RestartAsync()
        {
            lock (_lock)
            {
                logger.Info("[SignalR Client] Restart requested.");
            }

            try
            {
                if (_connection != null)
                {
                    logger.Info("[SignalR Client] Disposing old connection...");

                    try
                    {
                        await _connection.StopAsync();
                    }
                    catch
                    {
                    }

                    await _connection.DisposeAsync();
                }

                logger.Info("[SignalR Client] Building new SignalR connection...");

                await StartAsync();

                logger.Info("[SignalR Client] Restart completed.");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[SignalR Client] Restart failed.");
                throw;
            }
        }

        /// <summary>
        /// Starts StopAsync without awaiting it. A failure of that task is logged by the
        /// continuation. The catch only sees exceptions thrown before StopAsync's first await.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Fire-and-forget, avoid blocking message loop.
                StopAsync()
                    .ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            logger.Warn(t.Exception, "[SignalR Client] StopAsync background failed.");
                        }
                    });

                logger.Info("[SignalR Client] Stop called (async).");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[SignalR Client] Error while stopping connection.");
            }
        }

        /// <summary>
        /// Logs the raw text, parses it as JSON into SignalRMessage and switches on Action. Only
        /// deviceSync does anything; any other value, including null, is logged as unknown. Parse
        /// errors and exceptions from OnProcessSyncAsync both land in the final catch and are
        /// logged as parse failures.
        /// </summary>
        private async Task HandleMessage(string source, string message)
        {
            logger.Info($"[SignalR Client] [{source}] {message}");

            //Parse JSON payload to SignalRMessage object
            try
            {
                var signalRMessage = JsonConvert.DeserializeObject<SignalRMessage>(message);

                if (signalRMessage != null)
                {
                    switch (signalRMessage.Action)
                    {
                        case "deviceSync":

                            logger.Info($"[SignalR Client] Device Sync | Source={source}, DeviceId={signalRMessage.DeviceId}, UserId={signalRMessage.RalvitraUserId}, UUID={signalRMessage.UUID}, Timestamp={signalRMessage.Timestamp}");

                            if (OnProcessSyncAsync != null)
                            {
                                if (!string.IsNullOrWhiteSpace(signalRMessage.UUID))
                                {
                                    // TryAdd fails while the same UUID is still being processed.
                                    // For example, if UUID "a" arrives twice during one sync, the
                                    // second copy returns here. The entry is removed in finally,
                                    // so an "a" arriving after that sync ends runs again.
                                    if (!_processingSyncRequests.TryAdd(signalRMessage.UUID, 0))
                                    {
                                        logger.Info(
                                            $"[SignalR Client] Duplicate Device Sync ignored. UUID={signalRMessage.UUID}");
                                        return;
                                    }

                                    try
                                    {
                                        await OnProcessSyncAsync.Invoke();
                                    }
                                    finally
                                    {
                                        _processingSyncRequests.TryRemove(signalRMessage.UUID, out _);
                                    }
                                }
                                else
                                {
                                    logger.Warn("[SignalR Client] Device Sync has no UUID. Processing without deduplication.");
                                    await OnProcessSyncAsync.Invoke();
                                }
                            }

                            break;

                        default:
                            logger.Warn($"[SignalR Client] Unknown action: {signalRMessage.Action}");
                            break;
                    }
                }
                else
                {
                    logger.Warn($"[SignalR Client] Received null or invalid message object.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"[SignalR Client] Failed to parse message: {message}");
            }
        }

        // Chỉ giấu phần giữa, không giấu cả chuỗi
        private string MaskSensitiveValue(string value)
        {
            // The length check runs before the '@' check, so any value of six characters or fewer,
            // including a short email, is returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;

            // Quá ngắn hoặc là "Unknown" thì bỏ qua
            if (value.Length <= 6 || value.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                return value;

            // Email case
            int atIndex = value.IndexOf('@');
            if (atIndex > 0)
            {
                string localPart = value.Substring(0, atIndex);
                string domainPart = value.Substring(atIndex + 1);

                // Mask local part: 2 đầu + ***
                int keepLocal = Math.Min(2, localPart.Length);
                string maskedLocal = localPart.Substring(0, keepLocal) + new string('*', localPart.Length - keepLocal);

                // Mask domain, giữ TLD (.com, .vn, ...)
                int lastDot = domainPart.LastIndexOf('.');
                string maskedDomain;
                if (lastDot > 0)
                {
                    // ABC.NET => ***.NET
                    string ext = domainPart.Substring(lastDot); // .NET hoặc .VN
                    maskedDomain = "***" + ext;
                }
                else
                {
                    // Không có TLD, mask hết
                    maskedDomain = "***";
                }

                return maskedLocal + "@" + maskedDomain;
            }

            // UserId / DeviceId / ConnectionId
            int keepStart = 4;
            int keepEnd = 2;

            int maskedLength = value.Length - keepStart - keepEnd;
            return value.Substring(0, keepStart) +
                   new string('*', maskedLength) +
                   value.Substring(value.Length - keepEnd);
        }

        /// <summary>
        /// Uses the directly entered server when APIServerSelected is exactly directlyInput
        /// (case-sensitive) and a value is present. Otherwise it uses the predefined API host, or
        /// an empty string. A directly entered value that is not a well-formed absolute URI throws
        /// instead of falling back.
        /// </summary>
        private string GetSignalServerUrl()
        {
            var setting = JsonConvert.DeserializeObject<UserConfig>(_userSettingProvider.GetAgentSetting());
            var predefinedApiHost = _userSettingProvider?.GetAPIHost() ?? "";

            if (setting != null)
            {
                var directInputValue = setting.DirectlyInputAPIServerValue;

                if (setting.APIServerSelected.Equals("directlyInput") && !string.IsNullOrEmpty(directInputValue))
                {
                    if (!Uri.IsWellFormedUriString(directInputValue, UriKind.Absolute))
                    {
                        logger.Error("Invalid Directly Input API Server URL provided.");
                        throw new InvalidDirectlyInputAPIServerUrlException(directInputValue);
                    }

                    logger.Info("Using Directly Input API Server for Signal.");

                    return directInputValue;
                }
            }

            logger.Info("Using default API Host for Signal.");
            return predefinedApiHost;
        }

        private ISignalRConnection BuildConnection()
        {
            var baseUrl = GetSignalServerUrl() ?? "";
            var hubName = _userSettingProvider?.GetSignalRHubName() ?? "";
            var hubUrl = $"{baseUrl.TrimEnd('/')}/{hubName.TrimStart('/')}";

            var token = _userSettingProvider?.GetAccessToken() ?? "";

            return _connectionFactory.Create(hubUrl, token);
        }

        /// <summary>
        /// Calls the JoinGroup hub method with the device ID. A blank ID skips the call. Invocation
        /// failures are logged, not thrown, so StartAsync and the Reconnected handler carry on
        /// either way.
        /// </summary>
        private async Task JoinGroupAsync(ISignalRConnection connection)
        {
            var deviceId = _userSettingProvider?.GetDeviceId();

            if (string.IsNullOrWhiteSpace(deviceId))
            {
                logger.Warn("[SignalR Client] Cannot join group because device ID is empty.");
                return;
            }

            try
            {
                await connection.InvokeAsync("JoinGroup", deviceId);
                logger.Info("[SignalR Client] Joined SignalR group successfully.");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "[SignalR Client] Failed to join SignalR group.");
            }
        }
    }
}
