/*
 * Command-line entry point for the reporting job. It parses a required report name and mode flags
 * into static fields, initialises logging and an application lock, loads YAML configuration, then
 * runs CloudReporting with the chosen email type and mode. ParseArguments must run first, because
 * the logging level, config path, email type and mode that Main reads later all come from the
 * fields ParseOptions sets. Invalid options end the process with exit code 1 before any email work
 * starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using log4net;
using log4net.Core;
using Dorrevio.Net.Utility;
using CommandLine;
using Dorrevio.Net.Managers.CloudReporting;

namespace Dorrevio.Service.CloudReporting
{
    internal class Options
    {
        [Value(0, MetaName = "Report", Required = true, HelpText = "Report to send, Specify 'weekly' or 'daily'")]
        public string Report { get; set; }
        [Option('c', "conf", Required = false, HelpText = "Configuration file path (default ~/.config/cbu/reporting.yaml).")]
        public string ConfigName { get; set; }
        /// <summary>
        /// Interactive, DryRun and Force are mutually exclusive, and with none of them set the mode
        /// is still Prompt.
        /// </summary>
        [Option('i', "interactive", Default = false, Required = false, HelpText = "Prompt before running. This is the default.")]
        public bool Interactive { get; set; }
        [Option('n', "dryrun", Default = false, Required = false, HelpText = "Show the events that would be queued, but do not queue them.")]
        public bool DryRun { get; set; }
        [Option('f', "force", Default = false, Required = false, HelpText = "Don't prompt for confirmation")]
        public bool Force { get; set; }
        [Option('v', "verbose", Default = false, Required = false, HelpText = "Verbose output  (print log messages >= INFO to stderr).")]
        public bool Verbose { get; set; }
        [Option('D', "debug", Default = false, Required = false, HelpText = "Debug output (print log messages >= DEBUG to stderr).")]
        public bool Debug { get; set; }
    }
    internal class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// These defaults are what Main uses if ParseOptions is not called: Daily emails in Prompt
        /// mode with no config override.
        /// </summary>
        private static string _mConfigName = null;
        private static bool _mVerbose = false;
        private static bool _mDebug = false;
        private static RunMode _mMode = RunMode.Prompt;
        private static CloudReportingManager.EmailType _mEmailType = CloudReportingManager.EmailType.Daily;
        private static Options _mOptions;
        private static string _mReport = "";

        /// <summary>
        /// Lock thread from ApplicationLock; Main starts it and joins it in its finally block.
        /// </summary>
        public static Thread singleton;

        static void ParseOptions(Options _opts)
        {
            _mOptions = _opts;
            _mEmailType = CloudReportingManager.EmailType.Daily;
            _mReport = _opts.Report;
            // The report name is compared case-insensitively, so 'Weekly' or 'DAILY' are accepted;
            // anything else, including an empty value, exits with code 1.
            if (string.IsNullOrEmpty(_mReport)
              || (_mReport.ToLower() != "daily" && _mReport.ToLower() != "weekly"))
            {
                log.Fatal("Invalid report argument: '" + _mReport + "'" + " at position 0" +
                          ", Please specify 'weekly' or 'daily' ");
                Environment.Exit(1);
            }
            if (_mReport.ToLower() == "weekly")
            {
                _mEmailType = CloudReportingManager.EmailType.Weekly;
            }

            // A null or empty path passes this check and Main then falls back to the default
            // application config, but a path that is given must name an existing file.
            _mConfigName = _opts.ConfigName;
            if (!string.IsNullOrEmpty(_mConfigName) && !File.Exists(_mConfigName))
            {
                log.Fatal("No such file exists " + _mConfigName);
                Environment.Exit(1);
            }
            _mVerbose = _opts.Verbose;
            _mDebug = _opts.Debug;

            // Counts how many of the three mode flags are true, e.g. --dryrun --force gives 2 and
            // exits; a count of 0 or 1 picks the mode below.
            if (new[]{_opts.DryRun, _opts.Force, _opts.Interactive}
                        .Count(o => o) > 1)
            {
                Console.Error.WriteLine("Conflicting options. Specify only one of --dryrun, --force, or --interactive. --interactive is the default.");
                Environment.Exit(1);
            }
            else if (_opts.DryRun)
            {
                _mMode = RunMode.Dryrun;
            }
            else if (_opts.Interactive)
            {
                _mMode = RunMode.Prompt;
            }
            else if (_opts.Force)
            {
                _mMode = RunMode.Force;
            }
            else
            {
                _mMode = RunMode.Prompt;
            }

            // Uses Console rather than the logger, since ParseOptions runs before InitLog in Main.
            if (_mDebug)
            {
                Console.WriteLine($"Report: {_mEmailType}" +
                                  $" Config Name: {_mConfigName} Verbose: {_mVerbose}" +
                                  $" Debug: {_mDebug} Mode: {_mMode}"
                    );
            }
        }

        static void ParseError(IEnumerable<Error> _errs)
        {
            DorrevioUtil.ParseError(_errs);
        }

        static void ParseArguments(string[] _args)
        {
            // On success ParseOptions fills the static fields; on failure ParseOptions is not
            // called and the errors go to ParseError instead.
            Parser.Default.ParseArguments<Options>(_args)
                        .WithParsed<Options>(_opts => ParseOptions(_opts))
                        .WithNotParsed<Options>(_errs => ParseError(_errs));
        }
        static void Main( string[] _args )
        {
            try
            {
                string CATO = "reporting";
                ParseArguments( _args );

                DorrevioLog.InitLog( DorrevioUtil.GetLogConfig( CATO, false ) );
                // Debug takes precedence over verbose; with neither flag set, the console shows
                // only warnings and above.
                DorrevioLog.InitConsole( _mDebug? Level.Debug: _mVerbose? Level.Info: Level.Warn);

                // The same CATO name keys the log config, this lock and the default app config.
                singleton = DorrevioUtil.ApplicationLock( CATO );
                singleton.Start();

                // A --conf path, already checked to exist, overrides the default application
                // configuration file.
                YamlConfManager.LoadYamlConfiguration(_mConfigName ?? DorrevioUtil.GetAppConfig( CATO, false ));

                // Publishes the environment name as a log4net global property so log layouts can
                // include it.
                GlobalContext.Properties["_Environment"] = YamlConfManager.GetScalarValue("appSetting",  "ApplicationEnv");

                CloudReporting reportService = new CloudReporting();
                reportService.RunCloudReportingService(_mEmailType, _mMode);
            }
            catch ( Exception e )
            {
                log.Fatal("Some Error Occurred !!", e );
                Environment.Exit( 1 );
            }
            finally
            {
                // Sets the release flag DorrevioUtil exposes, then waits for the lock thread to
                // end before Main returns.
                DorrevioUtil._mSingletonRelease = true;
                if (singleton!= null)
                {
                    singleton.Join();
                }
            }

        }
    }
}
