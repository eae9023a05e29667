using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using CommandLine;
using log4net;

namespace Dorrevio.Net.Utility
{
    public enum RunMode
    {
        Normal,             // Preview, then ask
        DryRun,
        Force
    }

    public static class DorrevioUtil
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DorrevioUtil));

        // Set to let the thread of ApplicationLock release the lock and end.
        public static volatile bool _mSingletonRelease = false;

        // The parser has printed its message already.
        public static void ParseError(IEnumerable<Error> _errs)
        {
            Environment.Exit(_errs.IsHelp() || _errs.IsVersion() ? 0 : 1);
        }

        // The default config of an app: ~/.config/cbu/<app>.yaml
        public static string GetAppConfig(string app, bool mustExist)
        {
            return ConfigFile(app + ".yaml", mustExist);
        }

        // The log4net XML config beside it.
        public static string GetLogConfig(string app, bool mustExist)
        {
            return ConfigFile(app + ".log4net.xml", mustExist);
        }

        static string ConfigFile(string name, bool mustExist)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string path = Path.Combine(home, ".config", "cbu", name);
            if (mustExist && !File.Exists(path)) {
                throw new FileNotFoundException("Config file not found", path);
            }
            return path;
        }

        // Takes the app's lock, or exits where another instance holds it. The thread that
        // it returns holds the lock until _mSingletonRelease is set.
        public static Thread ApplicationLock(string app)
        {
            string path = Path.Combine(Path.GetTempPath(), app + ".lock");
            try {
                var held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return new Thread(() => {
                    while (!_mSingletonRelease) {
                        Thread.Sleep(100);
                    }
                    held.Dispose();
                });
            } catch (IOException) {
                log.Fatal($"Another instance of {app} is running (lock {path}); exiting");
                Environment.Exit(1);
                return null;
            }
        }

        // Asks on the console; Enter, y or yes is yes, anything else or no input is no.
        public static bool confirm(string question)
        {
            Console.Write($"{question} [Y/n] ");
            var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            return answer is "" or "y" or "yes";
        }

        // A size in bytes with an optional k, m or g suffix (1024-based).
        public static long ParseBytes(string size)
        {
            size = size.Trim().ToLowerInvariant();
            int power = size.Length > 0 ? "kmg".IndexOf(size[^1]) + 1 : 0;
            return long.Parse(power > 0 ? size[..^1] : size) << (10 * power);
        }

        // Folds a message written over several lines into one.
        public static string CleanMsg(this string msg)
        {
            return Regex.Replace(msg, @"\s*\n\s*", " ");
        }

        // The exception that a wrapper (aggregate, reflected call) stands for.
        public static Exception Unwrapped(this Exception ex)
        {
            while (ex is AggregateException or TargetInvocationException && ex.InnerException != null) {
                ex = ex.InnerException;
            }
            return ex;
        }

        // The HTTP status of a WebException's response, else null.
        public static HttpStatusCode? RespCode(this Exception ex)
        {
            return (ex as WebException)?.Response is HttpWebResponse r ? r.StatusCode : null;
        }

        // The status of a WebException's response, e.g. "401 Unauthorized", else null.
        public static string Summary(this WebException ex)
        {
            return ex.Response is HttpWebResponse r ? $"{(int)r.StatusCode} {r.StatusDescription}" : null;
        }
    }
}
