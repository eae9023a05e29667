/*
 * Reads command-line options into static fields, checks them, then runs one data-eraser pass.
 * Option parsing must come first, because Main sets the console log level, the config path and the
 * eraser's arguments from the fields it fills. Setup takes an application lock on a separate
 * thread, loads the YAML config, then builds a DataEraser and calls Run with the limit and skip-to
 * options. Any exception ends the process with exit code 1, and the finally block waits for the
 * lock thread.
 */
using log4net;
using log4net.Core;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using CommandLine;

using Dorrevio.Net.Utility;
using static Dorrevio.Net.Utility.DorrevioUtil;


namespace Dorrevio.Service.DataEraser
{
    class Program
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Program));

        private static string _mConfigName = null;
        private static bool _mVerbose = false;
        private static bool _mDebug = false;
        /// <summary>
        /// Normal makes DataEraser.Run ask for confirmation before deleting, Force skips that
        /// prompt, and DryRun only logs what would be done.
        /// </summary>
        private static RunMode _mMode = RunMode.Normal;
        private static Options _mOptions;
        private static int _mWaitSecondsBeforeExecution;
        public static Thread singleton;

        // Load values from the options.
        static void ParseOptions(Options _opts)
        {
            _mOptions = _opts;
            _mConfigName = _opts.ConfigName;

            // The config file is checked only when one is given; a null or empty name falls back
            // to the default app config in Main.
            if (!String.IsNullOrEmpty(_mConfigName) && !System.IO.File.Exists(_mConfigName)) {
                log.Fatal("Config file not found: " + _mConfigName);
                Environment.Exit(1);
            }

            // With no value the wait is 5 seconds; "abc" fails TryParse and exits, while "30"
            // parses but is rejected by the limit check below.
            var waitOnExecution = _opts.WaitOnExecution ?? "5";
            if (!int.TryParse(waitOnExecution, out _mWaitSecondsBeforeExecution)) {
                log.Fatal("Invalid wait seconds : " + waitOnExecution);
                Environment.Exit(1);
            }

            var maxSecondsLimit = 20;
            if (_mWaitSecondsBeforeExecution > maxSecondsLimit)
            {
                log.Fatal($"Max. wait seconds limit is {maxSecondsLimit} only.");
                Environment.Exit(1);
            }

            _mVerbose = _opts.Verbose;
            _mDebug = _opts.Debug;

            // Counts the flags that are set, so --dryrun with --force gives 2 and exits;
            // --interactive and no flag both mean Normal.
            if (new[] { _opts.DryRun, _opts.Force, _opts.Interactive }.Count(o => o) > 1) {
                const string msg = "Conflicting options."
                                   + " Specify only one of --dryrun, --force, or --interactive. "
                                   + "--interactive is the default.";
                Console.Error.WriteLine(msg);
                Environment.Exit(1);
            } else if (_opts.DryRun) {
                _mMode = RunMode.DryRun;
            } else if (_opts.Interactive) {
                _mMode = RunMode.Normal;
            } else if (_opts.Force) {
                _mMode = RunMode.Force;
            } else {            // Default if none of the above are specified
                _mMode = RunMode.Normal;
            }

            if (_mDebug)
            {
                Console.WriteLine($"Config Name: {_mConfigName} Verbose: {_mVerbose} Debug: {_mDebug} Mode: {_mMode} Wait Seconds : {_mWaitSecondsBeforeExecution}");
            }
        }

        static void ParseError(IEnumerable<CommandLine.Error> _errs)
        {
            DorrevioUtil.ParseError(_errs);
        }

        static void ParseArguments(string[] _args)
        {
            // ParseOptions runs only when parsing succeeds; otherwise the parser's errors go to
            // ParseError.
            CommandLine.Parser.Default.ParseArguments<Options>(_args)
                .WithParsed(ParseOptions)
                .WithNotParsed(ParseError);
        }

        static void Main(string[] _args)
        {
            try {
                //
                // Setup
                //

                const string APP = "expire";
                ParseArguments(_args);
                DorrevioLog.InitLog(GetLogConfig(APP, false));

                // Debug takes precedence over verbose; with neither set, only warnings and above
                // reach the console.
                var lvl = _mDebug ? Level.Debug : (_mVerbose ? Level.Info : Level.Warn);
                DorrevioLog.InitConsole(lvl);

                // Multiple instances running at once is always a bug
                (singleton = ApplicationLock(APP)).Start();

                // Configure API
                string configPath = _mConfigName ?? GetAppConfig(APP, false);
                // A --config path takes precedence over the default config for this app.
                YamlConfManager.LoadYamlConfiguration(configPath);
                log4net.GlobalContext.Properties["_Environment"]
                                   = YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv");

                // The wait seconds become the grace delay that Run sleeps through before the first
                // deletion.
                DataEraser eraser = new DataEraser(_mWaitSecondsBeforeExecution,
                                                   _mMode,
                                                   _mOptions.MaxSize);
                eraser.Run(_mOptions.Limit, _mOptions.SkipTo);

            } catch (UserAborted e) {                      // Intentional stops
                // Run raises UserAborted when the confirmation prompt in Normal mode is declined.
                log.Info(e.Message);
                Console.Error.WriteLine(e.Message);
                Environment.Exit(1);
            } catch (Exception e) {           // Catch-all. Probably a bug if we catch one
                log.Fatal("Unhandled exception: ", e);
                Environment.Exit(1);
            } finally {
                // Sets the release flag, then Join waits for the lock thread started during setup
                // to end.
                _mSingletonRelease = true;
                if (singleton != null) {
                    singleton.Join();
                }
            }
        }
    }
}
