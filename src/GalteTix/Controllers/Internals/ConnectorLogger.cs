/*
 * Provides one shared NLog logger for the connector code, created lazily: the first GetLogger call
 * adds a file rule to the NLog configuration, applies it and caches the named logger, and later
 * calls return the cached instance without locking.
 */
using System;
using System.IO;
using NLog;
using NLog.Config;

namespace GalteTix.Controllers.Internals
{
    /// <summary>
    /// Logger for the connector APIs.
    /// </summary>
    internal static class ConnectorLogger
    {
        #region Static fields

        /// <summary>
        /// Name of the logger context
        /// </summary>
        private const string LoggerName = "GalteTix";

        /// <summary>
        /// Cached logger
        /// </summary>
        private static volatile Logger _logger;

        /// <summary>
        /// Lock taken while the logger is configured
        /// </summary>
        private static readonly object LoggerLock = new object();

        /// <summary>
        /// Get current logger instance and initialize it from configuration settings.
        /// </summary>
        /// <returns></returns>
        public static Logger GetLogger()
        {
            // Fast path without the lock; the field is volatile, so a logger published by another
            // thread is seen fully set.
            if (_logger != null) return _logger;

            lock (LoggerLock)
            {
                // Checked again inside the lock so that two threads racing past the first check
                // configure NLog only once.
                if (_logger != null) return _logger;

                // Configuring before fetching means the returned logger already has the file rule.
                ConfigureLogger();
                _logger = LogManager.GetLogger(LoggerName);
            }

            return _logger;
        }

        /// <summary>
        /// Configure logger
        /// </summary>
        private static void ConfigureLogger()
        {
            // Configure logger target
            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DassaultSystemes\\CATTemp\\ENOUELC", DateTime.Now.ToString("yyyy-MM-dd"));

            // Extends any existing configuration instead of replacing it, so rules set elsewhere
            // are kept.
            var loggingConfiguration = LogManager.Configuration ?? new LoggingConfiguration();

            // The folder date is fixed when configuring, while ${shortdate} is rendered per write;
            // a file is archived above 10 × 1024 × 1024 = 10,485,760 bytes, and at most five
            // archives are kept.
            var fileTarget = new NLog.Targets.FileTarget("logfile")
            {
                Layout = "[${level}] ${time}\r\n" +
                         "${callsite} line ${callsite-linenumber}\r\n" +
                         "${message}\r\n" +
                         "".PadRight(200, '-'),
                FileName = Path.Combine(logFolder, "${shortdate}_3DSWebAPIClient.log"),
                MaxArchiveFiles = 5,
                ArchiveAboveSize = 10 * 1024 * 1024,
                ConcurrentWrites = false
            };

            try
            {
                loggingConfiguration.AddRule(Properties.Settings.Default.MinLogLevel, LogLevel.Fatal, fileTarget,
                    LoggerName);
            }
            catch
            {
                // If the configured minimum level can't be read or used, Warn through Fatal is
                // logged instead.
                loggingConfiguration.AddRule(LogLevel.Warn, LogLevel.Fatal, fileTarget, LoggerName);
            }

            // Apply configuration
            LogManager.Configuration = loggingConfiguration;
            // Makes loggers created before this call pick up the new rule.
            LogManager.ReconfigExistingLoggers();
        }

        #endregion
    }
}
