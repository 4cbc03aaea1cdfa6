/*
 * Hosts a named pipe server that takes JSON requests from clients and replies through the same
 * pipe. Each incoming message is parsed into a RalvitraRequest, tagged with its connection name,
 * annotated with missing receipt keys, and raised through IRxEventHandler for processing. Replies
 * flow back when something raises ResponseTemplateBodyEvent, which the constructor's Rx
 * subscription forwards to the named connection. Parse and processing failures are logged with
 * type, length and location details rather than the raw message.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using BeltaDex.Helpers;
using NamedPipeWrapper;
using AgentModel.Interfaces;
using AgentModel.Model.NamedPipe;
using Newtonsoft.Json;
using NLog;
using ZenroZo.Request;

namespace BeltaDex.NamedPipeServer
{
    public class ReqTemplateNamedPipeServer
    {
        private readonly ILogger _logger;
        private readonly IRxEventHandler _rxEventHandler;
        /// <summary>
        /// Holds the Rx subscription to ResponseTemplateBodyEvent; disposing it detaches the
        /// forwarding to the pipe.
        /// </summary>
        private IDisposable ResponseTemplateBodyHandler;
        private NamedPipeWrapper.NamedPipeServer<string> server;
        // 주문 데이터에서 영수증 필수 항목 중 누락 항목을 찾는 전략.
        // 인쇄를 막지 않기 위해 호출부의 try/catch 안에서만 호출된다
        // (Fail Open: 영수증 수집 실패가 본문 출력을 막지 않음).
        // 정적 헬퍼를 직접 호출하지 않고 생성자 주입으로 받는다.
        private readonly Func<string, List<string>> _missingReceiptKeysResolver;
        // 로그에 남기지 않을 민감 항목(환자/건강보험 정보). 명명된 파이프 메시지를
        // 로그에 남길 때 이 필드들을 '***' 로 가린다.
        private static readonly string[] SensitiveLogFields = new[] {
            nameof(RalvitraRequest.PatientName),
            nameof(RalvitraRequest.PatientBirthDate),
            nameof(RalvitraRequest.PatientBirthYear),
            nameof(RalvitraRequest.PatientGender),
            nameof(RalvitraRequest.IdentificationNumber),
            nameof(RalvitraRequest.CashApprovalNumber),
        };
        #region Lifecycle
        /// <summary>
        /// pipeName must match the name clients connect with; the server only listens once
        /// StartServer is called.
        /// </summary>
        public ReqTemplateNamedPipeServer(string pipeName, ILogger logger, IRxEventHandler rxEventHandler, Func<string, List<string>> missingReceiptKeysResolver = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _rxEventHandler = rxEventHandler ?? throw new ArgumentNullException(nameof(rxEventHandler));
            // 미주입 시 기본 전략으로 폴백
            _missingReceiptKeysResolver = missingReceiptKeysResolver ?? RalvitraRequestConverter.FindMissingReceiptKeys;

            server = new NamedPipeWrapper.NamedPipeServer<string>(pipeName);
            server.ClientConnected += OnClientConnected;
            server.ClientDisconnected += OnClientDisconnected;
            server.ClientMessage += OnClientMessage;
            server.Error += OnError;

            // FromEventPattern attaches the handler at Subscribe, so every response event raised
            // after construction is pushed to the connection whose name it carries.
            ResponseTemplateBodyHandler = Observable.FromEventPattern<NamedMessageInfo>(
                    eventHandler => _rxEventHandler.ResponseTemplateBodyEvent += eventHandler,
                    eventHandler => _rxEventHandler.ResponseTemplateBodyEvent -= eventHandler)
                .Subscribe(eventPattern =>
                {
                    PushMessage(eventPattern.EventArgs.Message, eventPattern.EventArgs.ConnectionName);
                });
        }

        public void StartServer()
        {
            server.Start();
        }

        public void StopServer()
        {
            server.Stop();
        }
        #endregion

        #region Named Pipe Client Handler
        private void OnClientConnected(NamedPipeConnection<string, string> connection)
        {
        }

        private void OnClientDisconnected(NamedPipeConnection<string, string> connection)
        {
        }

        private void OnClientMessage(NamedPipeConnection<string, string> connection, string message)
        {
            RalvitraRequest ralvitraRequest;
            try
            {
                // A message that is the JSON literal null deserializes to null and is rejected
                // below; malformed JSON throws and is described without echoing the message.
                ralvitraRequest = JsonConvert.DeserializeObject<RalvitraRequest>(message);

                if (ralvitraRequest == null)
                {
                    _logger.Warn($"[ReqTemplateNamedPipeServer] Received invalid RalvitraRequest event args (empty). length={message?.Length ?? 0}");
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"[ReqTemplateNamedPipeServer] Received invalid RalvitraRequest event args. {DescribeParseFailure(ex, message)}");
                return;
            }

            // Storing the connection name on the request lets a later reply be routed back to this
            // client through PushMessage.
            ralvitraRequest.NAMEDPIPENAME = connection?.Name;

            // Runs before the request is raised, so handlers already see MissingReceiptKeys and
            // ReceiptCollectionFailed set.
            CollectReceiptMeta(ralvitraRequest, message);

            try
            {
                _rxEventHandler.InvokeProcessingReceivedMessage(ralvitraRequest);

                // The log copy is parsed again from the raw message, so masking its sensitive
                // fields never alters the request already handed to handlers.
                var clone = JsonConvert.DeserializeObject<RalvitraRequest>(message);
                // 로그에 남기지 않을 민감 항목은 '***' 로 가린다.
                foreach (var name in SensitiveLogFields)
                {
                    var prop = clone.GetType().GetProperty(name);
                    // Names missing from the type, or read-only, are skipped rather than failing
                    // the log step.
                    if (prop != null && prop.CanWrite) prop.SetValue(clone, "***");
                }
                var printInfo = JsonConvert.SerializeObject(clone, Formatting.Indented);
                _logger.Info($"Template Msg :: {connection?.Name} :: {printInfo}");
            }
            catch (Exception ex)
            {
                // Reached when a handler throws or building the log copy fails; the request is not
                // retried.
                _logger.Warn($"[ReqTemplateNamedPipeServer] Failed to process RalvitraRequest. type={ex.GetType().Name}, length={message?.Length ?? 0}");
            }
        }

        private void CollectReceiptMeta(RalvitraRequest ralvitraRequest, string message)
        {
            try
            {
                // On success the resolver's list is stored as is and the failure flag is cleared.
                ralvitraRequest.MissingReceiptKeys = _missingReceiptKeysResolver(message);
                ralvitraRequest.ReceiptCollectionFailed = false;
            }
            catch (Exception ex)
            {
                // 수집 실패는 인쇄를 막지 않는다
                ralvitraRequest.MissingReceiptKeys = null;
                ralvitraRequest.ReceiptCollectionFailed = true;
                _logger.Warn($"[ReqTemplateNamedPipeServer] Receipt collection failed. Printing continues without receipt. type={ex.GetType().Name}, length={message?.Length ?? 0}");
            }
        }

        private static string DescribeParseFailure(Exception ex, string message)
        {
            // Example: a syntax error in a 200-character message gives type=JsonReaderException,
            // length=200, then the line, position and path where parsing stopped.
            var length = message?.Length ?? 0;

            // Newtonsoft JSON 오류는 줄·위치·중첩 경로를 함께 기록한다(원본 미기록 유지)
            if (ex is JsonReaderException readerEx)
                return $"type={ex.GetType().Name}, length={length}, line={readerEx.LineNumber}, position={readerEx.LinePosition}, path={readerEx.Path}";
            if (ex is JsonSerializationException serializationEx)
                return $"type={ex.GetType().Name}, length={length}, line={serializationEx.LineNumber}, position={serializationEx.LinePosition}, path={serializationEx.Path}";

            // Other exceptions report only type and length; if ex is null the type prints empty.
            return $"type={ex?.GetType().Name}, length={length}";
        }

        /// <summary>
        /// 파이프 통해서 메시지를 전송합니다.
        /// </summary>
        /// <param name="message"></param>
        private void PushMessage(string message, string connectionName)
        {
            // Delivers only to the connection matching connectionName, the value stamped on the
            // request as NAMEDPIPENAME.
            server.PushMessage(message, connectionName);
        }

        private void OnError(Exception exception)
        {
            _logger.Error("ERROR: {0}", exception);
        }
        #endregion
    }
}
