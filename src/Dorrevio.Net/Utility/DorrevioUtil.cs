using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CommandLine;
using log4net;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioUtil
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioUtil));

        /// <summary>
        /// Set on the way out of Main; the thread from ApplicationLock then releases the lock.
        /// </summary>
        public static volatile bool _mSingletonRelease = false;

        /// <summary>
        /// The parser has printed its help, version or error text already. Asking for help or the
        /// version exits 0, any other error exits 1, so the caller never runs without options.
        /// </summary>
        public static void ParseError(IEnumerable<Error> _errs)
        {
            Environment.Exit(_errs.IsHelp() || _errs.IsVersion() ? 0 : 1);
        }

        /// <summary>
        /// ~/.config/cbu/&lt;cato&gt;.yaml, or /etc/cbu/&lt;cato&gt;.yaml when _system is true.
        /// </summary>
        public static string GetAppConfig(string _cato, bool _system)
        {
            return ConfigPath(_cato + ".yaml", _system);
        }

        /// <summary>
        /// ~/.config/cbu/&lt;cato&gt;.log4net.config, or the same name under /etc/cbu when _system is true.
        /// </summary>
        public static string GetLogConfig(string _cato, bool _system)
        {
            return ConfigPath(_cato + ".log4net.config", _system);
        }

        private static string ConfigPath(string _file, bool _system)
        {
            string dir = _system
                ? "/etc/cbu"
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".config", "cbu");
            return Path.Combine(dir, _file);
        }

        /// <summary>
        /// Takes an exclusive lock on &lt;temp dir&gt;/&lt;cato&gt;.lock before it returns, and exits 1
        /// when another run holds it. The returned thread, once started, keeps the lock until
        /// _mSingletonRelease is set, then releases it.
        /// </summary>
        public static Thread ApplicationLock(string _cato)
        {
            string path = Path.Combine(Path.GetTempPath(), _cato + ".lock");
            FileStream lockFile = null;
            try
            {
                lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException e)
            {
                log.Fatal($"Another {_cato} run holds the lock {path}; exiting.", e);
                Environment.Exit(1);
            }
            return new Thread(() =>
            {
                while (!_mSingletonRelease)
                {
                    Thread.Sleep(100);
                }
                lockFile.Dispose();
            });
        }

        /// <summary>
        /// Asks on the console; true only for "y" or "yes". No input counts as no.
        /// </summary>
        public static bool confirm(string _msg)
        {
            Console.Write(_msg + " [y/N] ");
            string answer = Console.ReadLine()?.Trim().ToLower();
            return answer == "y" || answer == "yes";
        }
    }
}
