using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using Microsoft.Data.Sqlite;
using Xunit;

namespace Dorrevio.Service.DataEraser.Tests
{
    // Runs DataEraser as its users do: a process with the example config in its default place, a
    // SQLite database made from the shipped schema and example agents, and the Gallerel stand-in
    // with its example state on a free loopback port. xunit makes them anew for each test.
    public sealed class DataEraserTests : IDisposable
    {
        // This assembly is built in tests/DataEraser.Tests/bin/<configuration>/<framework>/
        static readonly string[] Build = AppContext.BaseDirectory.TrimEnd('/').Split('/')[^2..];
        /// <summary>
        /// Five steps up from bin/&lt;configuration&gt;/&lt;framework&gt;/ pass framework,
        /// configuration, bin, DataEraser.Tests and tests, reaching the repository root that every
        /// relative path below is joined to.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        /// <summary>
        /// Removed with all its contents in Dispose.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("expire-test-").FullName;
        readonly Process gallerel;

        string State => Path.Combine(dir, "state.json");
        /// <summary>
        /// This is where DorrevioUtil.GetAppConfig puts the config of an app named expire once HOME
        /// is dir, so DataEraser finds it without -c.
        /// </summary>
        string Config => Path.Combine(dir, ".config/cbu/expire.yaml");

        public DataEraserTests()
        {
            File.Copy(Path.Combine(Root, "stubs/Gallerel/state.json"), State);
            // Sql steps through every result set, so the schema and example scripts run in full as
            // one batch of statements.
            Sql(File.ReadAllText(Path.Combine(Root, "src/Dorrevio.Net/DataAccess/schema.sql"))
                + File.ReadAllText(Path.Combine(Root, "src/Projects/DataEraser/example.sql")));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            Directory.CreateDirectory(Path.GetDirectoryName(Config));
            File.WriteAllText(Config, File.ReadAllText(Path.Combine(Root, "src/Projects/DataEraser/dataeraser.yaml"))
                                      .Replace("8790", port));
            gallerel = Start("stubs/Gallerel/Gallerel", port, State);
            gallerel.StandardOutput.ReadLine();         // Listening
        }

        public void Dispose()
        {
            gallerel.Kill();
            gallerel.WaitForExit();
            // Pooled SQLite connections keep expire.db open; clearing the pools lets
            // Directory.Delete remove the folder.
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }

        Process Start(string program, params string[] args)
        {
            // With dir as working directory, relative paths in arguments such as "-c missing.yaml"
            // resolve inside the test folder.
            var info = new ProcessStartInfo("dotnet") {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // "stubs/Gallerel/Gallerel" becomes
            // Root/stubs/Gallerel/bin/<configuration>/<framework>/Gallerel.dll, built with the
            // same configuration and framework as this assembly, and is run through dotnet.
            info.ArgumentList.Add(Path.Combine(Root, Path.GetDirectoryName(program), "bin", Build[0], Build[1],
                                               Path.GetFileName(program) + ".dll"));
            args.ToList().ForEach(info.ArgumentList.Add);
            // On Unix, .NET takes the user profile folder from HOME, so GetAppConfig resolves to
            // Config.
            info.Environment["HOME"] = dir;             // Where the default config is
            // Path.GetTempPath reads TMPDIR on Unix, so ApplicationLock's expire.lock lands in dir
            // and separate tests never contend for one lock.
            info.Environment["TMPDIR"] = dir;           // Where the instance lock is
            return Process.Start(info);
        }

        // Runs DataEraser with these options and this input: its exit code and its log.
        (int code, string log) Erase(string input, params string[] args)
        {
            return Finish(Start("src/Projects/DataEraser/DataEraser", args), input);
        }

        static (int code, string log) Finish(Process p, string input)
        {
            using (p) {
                // Both output pipes are read asynchronously before any input is written, so
                // neither fills and stalls the child; standard output is drained and dropped, and
                // standard error carries the log.
                var log = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEndAsync();
                p.StandardInput.Write(input);
                // Closing input gives an end of stream, which ReadLine returns as null and confirm
                // takes as no.
                p.StandardInput.Close();
                Assert.True(p.WaitForExit(60_000), "DataEraser did not end");
                return (p.ExitCode, log.Result);
            }
        }

        string Sql(string sql)
        {
            // Every call opens a fresh connection to expire.db in the test folder.
            using var conn = new SqliteConnection($"Data Source={Path.Combine(dir, "expire.db")}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var r = cmd.ExecuteReader();
            var rows = new List<string>();
            do {
                while (r.Read()) {
                    // Values are joined by "|" in column order and rows by newlines; a NULL comes
                    // back as DBNull, which prints empty, so an unset modified_by yields
                    // "0|0|DFW|".
                    rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(r.GetValue)));
                }
            } while (r.NextResult());
            return string.Join("\n", rows);
        }

        string Agent(int id)
        {
            return Sql($"SELECT is_deleted, is_cloud_data_deleted, datacenter, modified_by FROM machine_agents WHERE id = {id}");
        }

        bool Stored(string container)
        {
            return File.ReadAllText(State).Contains($"\"{container}\"");
        }

        // All that a run may change.
        string Snapshot()
        {
            return Sql("SELECT * FROM machine_agents; SELECT * FROM container_audit") + File.ReadAllText(State);
        }

        [Fact]
        public void ForceErasesContainersAndMarksTheirAgentsDataDeleted()
        {
            Assert.Equal(0, Erase("", "-f", "-w", "0").code);
            foreach (var c in new[] { "agent_11_alicelaptop", "agent_12_alicedesk", "agent_13_aliceserver", "agent_21_bobpc" }) {
                Assert.False(Stored(c), c);
            }
            Assert.True(Stored("photos"));
            // Columns are is_deleted, is_cloud_data_deleted, datacenter and modified_by.
            Assert.Equal("1|1|DFW|eraser", Agent(11));
            Assert.Equal("1|1|DFW|eraser", Agent(12));      // Null datacenter: alice's default region
            Assert.Equal("1|1|ORD|eraser", Agent(13));
            Assert.Equal("1|1|DFW|eraser", Agent(14));      // Its container never was
            Assert.Equal("1|1|ORD|eraser", Agent(21));
            // One audit row per agent whose data counts as deleted, in id order; 22 and 41 appear
            // too, although, as another test shows, their agents carry no modified_by.
            Assert.Equal("11|DFW|1\n12|DFW|1\n13|ORD|1\n14|DFW|1\n21|ORD|1\n22|ORD|1\n41|DFW|1",
                         Sql("SELECT agent_id, datacenter, is_cloud_data_deleted FROM container_audit ORDER BY id"));
        }

        [Fact]
        public void DefaultModeAsksAndNoAbortsWithNothingDone()
        {
            string before = Snapshot();
            // "n\n" makes confirm return false.
            var (code, log) = Erase("n\n", "-w", "0");
            Assert.Equal(1, code);
            Assert.Contains("User didn't confirm; aborting", log);
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void DryRunChangesNothing()
        {
            string before = Snapshot();
            var (code, log) = Erase("", "-n", "-w", "0", "-v");
            Assert.Equal(0, code);
            Assert.Contains("(not) Deleting container alice::11::agent_11_alicelaptop", log);
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void InactiveAgentsWhoseHostIsGoneAreMarkedDeleted()
        {
            Assert.Equal(0, Erase("", "-f", "-w", "0").code);
            // is_deleted is set while is_cloud_data_deleted stays 0.
            Assert.Equal("1|0|DFW|eraser", Agent(16));      // srv-alice-2 is gone
            Assert.Equal("0|0|DFW|", Agent(15));            // srv-alice-1 is there
            Assert.Equal("0|0|DFW|", Agent(17));            // Active
        }

        [Fact]
        public void OwnersUnknownToTheCloudAreMarkedAndRefusedOnesFail()
        {
            var (code, log) = Erase("", "-f", "-w", "0", "-v");
            Assert.Equal(0, code);
            Assert.Equal("1|1|DFW|", Agent(41));            // dave is unknown
            Assert.Equal("1|1|ORD|", Agent(22));            // Not bob's account: his container stays
            Assert.True(Stored("agent_22_bobold"));
            // Seven succeeded, as many as the audit rows the force test expects (11 to 14, 21, 22,
            // 41); the one failure is carol's refused login.
            Assert.Contains("Done deleting containers. Results: 7 succeeded, 0 skipped, 1 failed, 0 errors", log);
            Assert.Equal("1|0|DFW|", Agent(31));            // carol is disabled
            Assert.True(Stored("agent_31_carolpc"));
            // With her login failed, OpenStackServers gets no base URL and ServerExists answers
            // true, so the agent is not marked deleted.
            Assert.Equal("0|0|DFW|", Agent(32));            // Her host is gone, but her login failed
        }

        [Fact]
        public void LimitSkipToAndSkipOverSizeChooseWhatIsDone()
        {
            // "1m" is 1 << 20 = 1,048,576 bytes, which agent 13's container exceeds by one byte.
            Assert.Equal(0, Erase("", "-f", "-w", "0", "-S", "12", "-L", "2", "-Z", "1m").code);
            Assert.Equal("1|0|DFW|", Agent(11));            // Before --skip-to
            Assert.Equal("1|1|DFW|eraser", Agent(12));
            // Skipped for size, yet still counted against --limit 2: agents 12 and 13 use up the
            // limit, so 14 falls past it.
            Assert.Equal("1|0|ORD|", Agent(13));            // 1 MiB and a byte
            Assert.True(Stored("agent_13_aliceserver"));
            Assert.Equal("1|0|DFW|", Agent(14));            // Past --limit
        }

        [Fact]
        public void StartUpRefusalsExitOneWithNothingDone()
        {
            string before = Snapshot();
            // bad.yaml differs from the config only in that replaced value, so its exit code comes
            // from the config's content.
            File.WriteAllText(Path.Combine(dir, "bad.yaml"), File.ReadAllText(Config).Replace("eraser-secret", "wrong"));
            // One option set per case: -f with -n, a non-numeric -w, "-w 21", a config file that
            // is not there, the altered config and an unknown option.
            string[][] refused = [["-f", "-n"], ["-f", "-w", "x"], ["-f", "-w", "21"], ["-f", "-c", "missing.yaml"],
                                  ["-f", "-w", "0", "-c", "bad.yaml"], ["-f", "--no-such-option"]];
            foreach (var args in refused) {
                Assert.Equal(1, Erase("", args).code);
            }
            // --help goes through ParseError, which exits 0 for help or version and 1 for any
            // other parse error.
            Assert.Equal(0, Erase("", "--help").code);
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void SecondInstanceExitsWhileTheFirstHoldsTheLock()
        {
            string before = Snapshot();
            var first = Start("src/Projects/DataEraser/DataEraser", "-w", "0");
            string asked = "";
            // Reads the first run's output one character at a time until confirm's "[Y/n] "
            // prompt, or end of stream, so the second run starts while the first waits for an
            // answer.
            while (!asked.EndsWith("[Y/n] ") && first.StandardOutput.Read() is int c and >= 0) {
                asked += (char)c;
            }
            var (code, log) = Erase("", "-f", "-w", "0");
            Assert.Equal(1, code);
            Assert.Contains("Another instance of expire is running", log);
            // Answering no lets the first run abort with exit code 1 before the snapshot is
            // compared.
            Assert.Equal(1, Finish(first, "n\n").code);
            Assert.Equal(before, Snapshot());
        }
    }
}
