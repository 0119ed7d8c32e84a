using System.Configuration;
using NLog;

namespace GalteTix.Properties
{
    /// <summary>
    /// Application settings of the library.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Settings in use
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Lowest level written to the log file
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("Info")]
        public LogLevel MinLogLevel => (LogLevel)this[nameof(MinLogLevel)];
    }
}
