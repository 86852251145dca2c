/*
 * Holds the plugin's settings, loaded once as globally shared. They sit in one Privacy section,
 * and each field there requires the generic analytics licence feature.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using ModuleShared;

namespace AnalyticsPlugin
{
    public class Settings : SettingStore
    {
        [Serializable]
        [Description("Security and Privacy"), SettingsGroupName("Server Analytics:analytics")]
        public class PrivacySettings : SettingSectionStore
        {
            /// <summary>
            /// Off by default, so UserLeaves stores nothing until this is turned on.
            /// </summary>
            [RequiresFeatures(LicenceFeatures.PluginGenericAnalytics)]
            [WebSetting("Enable Analytics", "Collect data about users who join the server (where available)")]
            public bool EnableAnalytics;
            /// <summary>
            /// Decides whether new sessions keep the user's id and name or store null for both.
            /// </summary>
            [RequiresFeatures(LicenceFeatures.PluginGenericAnalytics)]
            [WebSetting("Store user-specific data", "If enabled, you will be able to see which users spend the most time on the server and other data related to specific users. However this requires that you disclose the use of analytics to all players who join the server.")]
            public bool UserSpecificData;

            /// <summary>
            /// Defaults to 60 seconds.
            /// </summary>
            [RequiresFeatures(LicenceFeatures.PluginGenericAnalytics)]
            [WebSetting("Bounce Period", "Sessions shorter than this many seconds will be considered 'bounced' sessions.", unitTypes: "seconds")]
            public int UserBounceSessionTime = 60;

            /// <summary>
            /// Defaults to 730 days; PluginMain deletes older sessions, actions and metrics at
            /// startup and on every hourly tick.
            /// </summary>
            [RequiresFeatures(LicenceFeatures.PluginGenericAnalytics)]
            [WebSetting("Analytics data storage period", "How many days to retain Analytics data for.", unitTypes: "days")]
            public int DataRetentionPeriod = 730;

        }

        public PrivacySettings Privacy = new PrivacySettings();
    }
}
