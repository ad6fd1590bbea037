/*
 * Reads the application's appSettings to decide which AI features are on and how the desktop app
 * reaches the AI service, using a built-in default whenever a key is missing or its value can't be
 * parsed. No state is kept: each property read calls one of the three static readers, which looks
 * up its key in AppSettings again.
 */
using System;
using System.Configuration;

namespace FENTAZO_Desktop.AI.Infrastructure
{
    public sealed class AiFeatureGate
    {
        public bool EnableAiModule => ReadBool("EnableAiModule", false);
        public bool EnableAiDashboard => ReadBool("EnableAiDashboard", false);
        public bool EnableGlobalAiChat => ReadBool("EnableGlobalAiChat", true);

        public bool EnableAiProcessHelp => ReadBool("EnableAiProcessHelp", true);
        public bool EnableAiDbInsight => ReadBool("EnableAiDbInsight", true);

        public string AiServiceBaseUrl => ReadString("AiServiceBaseUrl", "http://127.0.0.1:5167");
        public int AiServiceTimeoutSeconds => ReadInt("AiServiceTimeoutSeconds", 90);
        public string AiPromptVersion => ReadString("AiPromptVersion", "v1");

        public string AiServiceProjectPath => ReadString("AiServiceProjectPath", @"src\FentaZo.AI.Service\FentaZo.AI.Service.csproj");

        public string AiServiceExecutablePath => ReadString("AiServiceExecutablePath", string.Empty);

        public string GroqApiKey => ReadString("GroqApiKey", string.Empty);

        /// <summary>
        /// Only positive integers count, and they are capped at 300: "45" gives 45, "600" gives
        /// 300, while "0", "-5" or "abc" give the default.
        /// </summary>
        private static int ReadInt(string key, int defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (int.TryParse(value, out int result) && result > 0)
                return Math.Min(result, 300);
            return defaultValue;
        }

        /// <summary>
        /// Any value bool.TryParse rejects, such as "1" or "yes", yields the default rather than an
        /// error.
        /// </summary>
        private static bool ReadBool(string key, bool defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (bool.TryParse(value, out bool result))
                return result;
            return defaultValue;
        }

        /// <summary>
        /// Values that are only whitespace count as missing; a real value is returned trimmed.
        /// </summary>
        private static string ReadString(string key, string defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }
    }
}
