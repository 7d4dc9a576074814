/*
 * Compile-time constants for the plugin: a license module id, a user PIN, the Sentry and
 * log-endpoint addresses, and release and naming tags.
 */
namespace Plugin.Extension
{
    public static class Consts
    {
        public const int PluginLicenseModuleId = 21016318;
        public const string IikoUserPin = "PLACEHOLDER_PIN";
        public const string SentryDsn = "https://PLACEHOLDER_KEY@sentry.example/49";
        public const string ElkUrl = "https://logs.example";
        /// <summary>
        /// Const values are copied into calling assemblies at compile time, so a change here takes
        /// effect elsewhere only after those assemblies are rebuilt.
        /// </summary>
        public const string ReleaseVersion = "0.5.90";
        public const string ReleaseType = "dev";
        public const string ProjectName = "iiko-contoso";
        public const string SourceName = "plugin";
        public const string PluginName = "ContosoPlugin";
    }
}
