using System;
using Autofac;
using BeltaDex.Common;

namespace BeltaDex.Helpers
{
    /// <summary>
    /// Gives code that is not built by the container (forms, statics) access to the lifetime scope
    /// that Program builds. Resolve returns null (default) before Initialize or for a service that
    /// is not registered.
    /// </summary>
    public static class ServiceResolver
    {
        private static ILifetimeScope _scope;

        public static void Initialize(ILifetimeScope scope)
        {
            _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        }

        public static T Resolve<T>()
        {
            var scope = _scope;
            if (scope == null)
                return default;

            try
            {
                return scope.TryResolve(typeof(T), out var service) ? (T)service : default;
            }
            catch (ObjectDisposedException) when (AppState.IsShuttingDown)
            {
                throw new AppShuttingDownException();
            }
        }

        /// <summary>
        /// A child scope for one unit of work; dispose it when done. Throws AppShuttingDownException
        /// once the program is closing.
        /// </summary>
        public static ILifetimeScope BeginScope()
        {
            var scope = _scope;
            if (AppState.IsShuttingDown)
                throw new AppShuttingDownException();
            if (scope == null)
                throw new InvalidOperationException("ServiceResolver is not initialized.");

            try
            {
                return scope.BeginLifetimeScope();
            }
            catch (ObjectDisposedException) when (AppState.IsShuttingDown)
            {
                throw new AppShuttingDownException();
            }
        }
    }
}
