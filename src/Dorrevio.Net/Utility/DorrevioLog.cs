/*
 * Configures log4net for this assembly's repository, either from an XML file or with a console
 * appender that writes to standard error at a chosen threshold.
 */
using System.IO;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioLog
    {
        static ILoggerRepository Repository => LogManager.GetRepository(typeof(DorrevioLog).Assembly);

        // Configures log4net from an XML file, where it exists.
        public static void InitLog(string path)
        {
            // A missing file is skipped without a message, and log4net stays configured as it was.
            if (File.Exists(path)) {
                XmlConfigurator.Configure(Repository, new FileInfo(path));
            }
        }

        // Writes messages at this level and above to standard error.
        public static void InitConsole(Level level)
        {
            var appender = new ConsoleAppender {
                Target = ConsoleAppender.ConsoleError,
                Threshold = level,
                Layout = new PatternLayout("%date %-5level %logger - %message%newline")
            };
            // ActivateOptions has to run after the properties are set so that the appender takes
            // up its target, threshold and layout.
            appender.ActivateOptions();
            // BasicConfigurator attaches the appender to the repository's root logger.
            BasicConfigurator.Configure(Repository, appender);
        }
    }
}
