using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace WebRtc.NET.Utils
{
    /// <summary>
    /// The program's two loggers: srvlog for the services and windows, rtclog for WebRTC. Both write
    /// to a rolling file under the program's local data folder (the folder Config.LocalAppDataFolder
    /// names; spelled out here because Config's own initialiser already logs).
    /// </summary>
    public static class Log
    {
        public static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaRo", "LormeLix", "Logs");
        public static readonly ILog srvlog = Create("srvlog", "service.log");
        public static readonly ILog rtclog = Create("rtclog", "webrtc.log");

        private static ILog Create(string name, string fileName)
        {
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            var appender = new RollingFileAppender
            {
                Name = name,
                File = Path.Combine(LogFolder, fileName),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 5,
                MaximumFileSize = "10MB",
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            var logger = (Logger)LogManager.GetLogger(typeof(Log).Assembly, name).Logger;
            logger.AddAppender(appender);
            logger.Additivity = false;
            logger.Repository.Configured = true;
            return LogManager.GetLogger(typeof(Log).Assembly, name);
        }
    }
}
