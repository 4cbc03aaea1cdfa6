/*
 * Debounces UI-component change payloads from the web view and hands only the latest one to the
 * settings manager, on the thread that built the handler. OnUIComponentChanged pushes each payload
 * into a subject. Once 500 ms pass without a newer payload, Execute resolves a SettingsManager,
 * gives it the provider's current web view message and then the payload. SubscribeTo forwards
 * action subscriptions to the same manager, and both paths send failures to Sentry instead of
 * throwing.
 */
using AgentModel.Common;
using AgentModel.Interfaces;
using AgentModel.Model.WebViewAdapter.Webview2;
using AgentModel.Services;
using Autofac;
using Newtonsoft.Json;
using BeltaDex.Helpers;
using BeltaDex.Providers;
using BeltaDex.Scheduler.Interfaces;
using Sentry;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace BeltaDex.Handler
{
    public sealed partial class RxEventHandler : IRxEventHandler
    {
        private readonly ILifetimeScope _globalScope;
        private readonly IUserSettingProvider _provider;
        private readonly Subject<string> _uiComponentChangeSubject = new Subject<string>();

        /// <summary>
        /// Captures SynchronizationContext.Current at construction, so the first resolve must
        /// happen on a thread that already has a UI context; Program installs one before it
        /// resolves this handler.
        /// </summary>
        public RxEventHandler(ILifetimeScope scope, IUserSettingProvider provider)
        {
            _globalScope = scope;
            _provider = provider;

            // 이벤트 스트림 구독
            _uiComponentChangeSubject
                .Throttle(TimeSpan.FromMilliseconds(500))
                .ObserveOn(System.Threading.SynchronizationContext.Current)
                .Subscribe(Execute);
        }

        /// <summary>
        /// For example, payloads A, B and C sent 100 ms apart reach Execute once, as C, about 500
        /// ms after C arrives.
        /// </summary>
        public void OnUIComponentChanged(WebViewMessage content)
        {
            // 받은 객체를 이벤트 스트림에 전달
            _uiComponentChangeSubject.OnNext(content.Data ?? string.Empty);
        }

        /// <summary>
        /// 내부 로직
        /// </summary>
        private void Execute(string data)
        {
            try
            {
                SettingsManager manager = _globalScope.Resolve<SettingsManager>();
                var webviewMessage = _provider.GetWebviewMessage();
                manager.SetWebViewMessage(webviewMessage);
                manager.OnUIComponentChanged(data);
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
        }

        public void SubscribeTo(EventAction action)
        {
            try
            {
                // SettingsManager를 통해 구독 처리
                var manager = _globalScope.Resolve<SettingsManager>();
                manager.SubscribeToAction(action);
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
        }
    }
}
