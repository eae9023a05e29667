/*
 * Defines the command-line switches that the CommandLine library parses into properties of one
 * options object, using the attributes below.
 */
using CommandLine;

namespace Dorrevio.Service.DataEraser
{
    internal class Options
    {
        /// <summary>
        /// Nullable, so the value stays null when the switch is omitted, keeping "not given" apart
        /// from an explicit 0.
        /// </summary>
        [Option('S', "skip-to", Required = false,
                HelpText = "Skip everything up to a given agent id, e.g. for testing")]
        public int? SkipTo { get; set; }
        
        [Option('L', "limit", Required = false,
                HelpText = "Process at most N items")]
        public int? Limit { get; set; }

        /// <summary>
        /// Held as raw text so a suffix such as "k" survives parsing; this class does no size
        /// conversion.
        /// </summary>
        [Option('Z', "skip-over-size", Required = false,
                HelpText = "Skip containers >size (accepts k/m/g suffix)")]
        public string MaxSize { get; set; }

        [Option('c', "conf", Required = false,
            HelpText = "Configuration file path (default ~/.config/cbu/expire.yaml).")]
        public string ConfigName { get; set; }

        /// <summary>
        /// Kept as a string with no Default attribute, so it is null when omitted; the help text's
        /// default and maximum are not enforced here.
        /// </summary>
        [Option('w', "wait", Required = false, HelpText = "Wait N seconds before executing (default 5 , max 20)")]
        public string WaitOnExecution { get; set; }

        [Option('i', "interactive", Default = false, Required = false,
                HelpText = "Prompt before running. This is the default.")]
        public bool Interactive { get; set; }

        [Option('n', "dryrun", Default = false, Required = false,
            HelpText = "Show the events that would be queued, but do not queue them.")]
        public bool DryRun { get; set; }

        /// <summary>
        /// No exclusivity with the other flags is declared, so Force, Interactive and DryRun can
        /// all be set together.
        /// </summary>
        [Option('f', "force", Default = false, Required = false,
            HelpText = "Don't prompt for confirmation")]
        public bool Force { get; set; }

        [Option('v', "verbose", Default = false, Required = false,
            HelpText = "Verbose output  (print log messages >= INFO to stderr).")]
        public bool Verbose { get; set; }

        [Option('D', "debug", Default = false, Required = false,
            HelpText = "Debug output (print log messages >= DEBUG to stderr).")]
        public bool Debug { get; set; }

    }
}
