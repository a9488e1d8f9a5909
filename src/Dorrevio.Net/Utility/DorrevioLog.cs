using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioLog
    {
        private static Hierarchy Repository => (Hierarchy)LogManager.GetRepository(typeof(DorrevioLog).Assembly);

        /// <summary>
        /// Loads the log4net XML config where the file exists; without it only the console logs.
        /// </summary>
        public static void InitLog(string _path)
        {
            if (File.Exists(_path))
            {
                XmlConfigurator.Configure(Repository, new FileInfo(_path));
            }
        }

        /// <summary>
        /// Adds a console appender on stderr that shows _threshold and above.
        /// </summary>
        public static void InitConsole(Level _threshold)
        {
            PatternLayout layout = new PatternLayout("%-5level %logger - %message%newline");
            layout.ActivateOptions();
            ConsoleAppender console = new ConsoleAppender
            {
                Target = ConsoleAppender.ConsoleError,
                Threshold = _threshold,
                Layout = layout
            };
            console.ActivateOptions();
            Repository.Root.AddAppender(console);
            Repository.Configured = true;
        }
    }
}
