using System;
using System.IO;

namespace AgentModel.Common
{
    public static class Constants
    {
        /// <summary>The health check endpoint answers "OK" (quotes and case ignored by the callers).</summary>
        public const string HEALTH_CHECK_OK_STATUS_RESPONSE = "OK";

        /// <summary>The pipe the program's named pipe server listens on and the dummy client connects to.</summary>
        public const string DEFAULT_PIPENAME = "PlldocAgentPipe";

        /// <summary>
        /// config.json beside the program: a new install (no install.flag there yet) rebuilds it from the saved AgentSetting.
        /// </summary>
        public static readonly string CONFIG_JSON_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        /// <summary>Where the V1 agent's RALVITRA.TOKEN is copied during migration.</summary>
        public static readonly string RALVITRA_AGENT_V1_TOKEN = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RALVITRA_AGENT_V1.TOKEN");
    }
}
