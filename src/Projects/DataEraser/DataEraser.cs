using System;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using log4net;

using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.ContainerAudit;
using DataAccessMA = Dorrevio.Net.DataAccess.MachineAgentDataAccess;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Managers.DorrevioVolume;
using Dorrevio.Net.Managers.Authentication;
using AuthenticationManager = Dorrevio.Net.Managers.Authentication.AuthenticationManager;
using Dorrevio.Net.Managers.ContainerAudit;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Settings;
using Dorrevio.Net.ViewModels.Authentication;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.ExternalAPIs.Gallerel.OpenStackServers;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Core.Security.LoginTicket;


namespace Dorrevio.Service.DataEraser
{
    /// <summary>
    /// Thrown only when the interactive confirmation is declined; Main logs it and exits with
    /// status 1, the same code as a failure.
    /// </summary>
    public class UserAborted : Exception
    {
        public UserAborted(string msg = "Aborted by user") : base(msg) { }
    }

    // Generic types of exception encountered when working on a single container.
    class DeletionException : Exception
    {
        public DeletionException(string msg = null, Exception cause = null) : base(msg, cause) { }
    }
    // An error enountered while attempting to delete a container or agent.
    class DelFailed : DeletionException
    {
        public DelFailed(string msg = null, Exception cause = null) : base(msg, cause) { }
    }
    // Any other error encountered when processing a single container.
    class DelError : DeletionException
    {
        public DelError(string msg = null, Exception cause = null) : base(msg, cause) { }
    }
    // Subtypes of skip can be raised in the main loop with msgs, or expected and dry-run
    // conditions can be handled separately.
    class DelSkip : DeletionException
    {
        public DelSkip(string msg = null, Exception cause = null) : base(msg, cause) { }
    }
    /// <summary>
    /// Must be caught before DelSkip, its base type. Its message reads "(not) &lt;operation&gt;
    /// (dry run)" so the log shows what would have happened.
    /// </summary>
    class DrySkip : DelSkip
    {
        public DrySkip(string operation) : base("(not) " + operation + " (dry run)") { }
    }
    /// <summary>
    /// Per-phase counters. Every processed item must add to exactly one of ok, skipped, failed or
    /// errors, so that done equals items at the end of a phase.
    /// </summary>
    class Results : IFormattable
    {
        /*
            Supported format specifiers:
                null:      default object name
                "summary": all stats
                "progress": "(done+1/items)" ie how many we're about to examine
        */
        public int items;               // Number of items to process.
        /// <summary>
        /// Derived on every read. Examples: 3 ok, 1 skipped and 1 failed give 5.
        /// </summary>
        public int done { get => ok + skipped + failed + errors; }
        public int ok = 0;
        public int skipped = 0;
        public int failed = 0;
        public int errors = 0;
        public Results(int ct_todo)
        {
            items = ct_todo;
        }

        public string ToString(string format = null, IFormatProvider provider = null)
        {
            switch (format) {
                case "progress":
                    // Shows the item about to be examined. With 3 done of 10, this prints
                    // "(4/10)".
                    return $"({done + 1}/{items})";
                case "summary":
                    return $"{ok} succeeded, {skipped} skipped, {failed} failed, {errors} errors";
                default:
                    if (format == null) {
                        return base.ToString();
                    } else {
                        // An unknown specifier in an interpolated log string throws here, at
                        // logging time, and not when the string is built.
                        throw new FormatException("unsupported format: " + format);
                    }
            }
        }
    }

    /// <summary>
    /// Works in two passes: it deletes the cloud containers of agents marked for data deletion,
    /// then marks inactive agents whose host server is gone as deleted.
    /// </summary>
    public class DataEraser
    {
        long max_size;                          // Skip containers larger than this.
        bool dryrun { get => mode == RunMode.DryRun; }
        ContainerAuditManager caudit = new ContainerAuditManager(new ContainerAuditDataAccess());
        AuthenticationManager auth = new AuthenticationManager();
        DataEraserDataAccess database = new DataEraserDataAccess();
        RunMode mode = RunMode.Normal;                          // Default: preview, then Y/n
        int delay = 5;                                          // Seconds to sleep before running
        /// <summary>
        /// Fetched when the object is constructed, so configuration must already be loaded by then.
        /// </summary>
        string adminToken = PrivateCloudAuth_v2_0.GetAdminAuthToken(false);
        AppUserCredentials svc_creds = null;
        Results results = null;
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(DataEraser));

        public DataEraser(int delay, RunMode mode = RunMode.Normal, string max_size = null)
        {
            this.delay = delay;
            this.mode = mode;
            AppUserAuthViewModel x = new AppUserAuthViewModel();
            string xuser = WEBSITE_SETTING.UserNameEraser.ToString();
            string xpass = WEBSITE_SETTING.PasswordEraser.ToString();
            x.Username = AppSetting.Settings[xuser];
            x.Password = AppSetting.Settings[xpass];
            this.svc_creds = x;
            // Without a limit, no container is skipped for size.
            this.max_size = (max_size != null)
                            ? DorrevioUtil.ParseBytes(max_size)
                            : long.MaxValue;
        }

        /// <summary>
        /// skip_to is an agent ID and is applied to both lists independently. If a list has no
        /// agent with that ID, SkipWhile drops the whole list. limit also caps each list
        /// separately.
        /// </summary>
        public void Run(int? limit = null, int? skip_to = null)
        {
            log.Debug("Data eraser run starting");
            AuthenticateServiceUser();
            // When skip_to is null the predicate compares an ID with itself and skips nothing.
            var containers = database
                             .GetMachineAgentsMarkedForDataDeletion()
                             .OrderBy(a => a.UserName)
                             .ThenBy(a => a.CloudAccountId)
                             .SkipWhile(a => a.ID != (skip_to ?? a.ID))
                             .Take(limit ?? int.MaxValue)
                             .ToList();
            var agents = database
                             .GetInactiveAgents()
                             .OrderBy(a => a.UserName)
                             .ThenBy(a => a.CloudAccountId)
                             .SkipWhile(a => a.ID != (skip_to ?? a.ID))
                             .Take(limit ?? int.MaxValue)
                             .ToList();

            string s = $"Found {containers.Count} containers and "
                + $"{agents.Count} agents to delete";
            log.Info(s);

            // Only Normal mode prompts. Force and DryRun go straight on.
            if (mode==RunMode.Normal && !DorrevioUtil.confirm(s + ". Proceed?")) {
                throw new UserAborted("User didn't confirm; aborting");
            }

            log.Info($"Waiting {delay} seconds before starting (grace period)");
            // The grace period applies in every mode, dry run included.
            Thread.Sleep(delay * 1000);

            // Results are replaced between the passes, so each summary and progress count covers
            // one pass only.
            this.results = new Results(containers.Count);        // Counts containers only
            DeleteContainers(containers);
            this.results = new Results(agents.Count);
            MarkMachineAgentsAsDeleted(agents);
        }

        /// <summary>
        /// The first loop authenticates as each owner and probes the host server. The second loop
        /// writes to the database as the service user.
        /// </summary>
        void MarkMachineAgentsAsDeleted(List<DeletedAgent> agents)
        {
            if (agents.Count == 0) {
                log.Info("Skipping inactive agent deletion (no agents to delete)");
                return;
            }
            log.Info($"Checking Cloud Servers for inactive-agent hosts");

            // Loop 1: Setup - Do auth, etc.
            int i = 0;      // ID in results from this pass
            foreach (var agent in agents) {
                // Only AuthenticationException is tolerated here; any other exception ends the
                // whole run. After a tolerated failure the agent keeps whatever token and URL it
                // already had.
                try {
                    // NOTE: Invalid credentials throw an AppException
                    LoginTicketData login = auth.AuthenticateAs(
                                                agent.UserName,
                                                agent.CloudAccountId);

                    agent.CloudAuthToken = login.CloudFilesToken;
                    agent.CloudServersBaseUrl = login.CloudServersBaseUrl;
                } catch (AuthenticationException e) {
                    log.Warn($"Auth failed for agent {agent.ID}, continuing "
                             + $"anyway ({e.Message})");
                }

                i++;
                string s = $"{agent.ID} ({agent.MachineName})";
                // Gets the status of agent's server and if server does not exist
                // Then queue's the server only then it found to be deleted
                if (!agent.ServerExists()) {
                    // ServerExists returns false for any host type other than OpenStack, so such
                    // agents are always treated as gone.
                    agent.IsDeleted = true;
                    log.Info($"{results:progress} Host for inactive agent {s} is gone; agent will be deleted");
                } else {
                    agent.IsDeleted = false;
                    log.Info($"{results:progress} Host for inactive agent {s} "
                            + $"still exists; agent deletion will be skipped");
                }
            }


            log.Info($"Beginning inactive agent deletion ({results.items} agents)");
            // The owner logins above leave a different identity active on the shared auth manager,
            // so the database writes need the service user again.
            AuthenticateServiceUser();

            // Loop 2: Actual Deletion - DB access
            foreach (var agent in agents) {
                string s = $"{agent.ID} ({agent.MachineName})";
                if (!agent.IsDeleted) {
                    // Host server is still there; we can reasonably assume it's not deleted (it may
                    // return active if there are issues with it).
                    log.Info($"{results:progress} Skipping inactive agent {s} "
                            + $"(not marked for deletion)");
                    results.skipped++;
                    continue;
                }

                if (dryrun) {
                    log.Info($"{results:progress} Skipping inactive agent {s} "
                            + $"(dry run)");
                    // Here a dry run is counted as ok. The container pass counts its dry-run skips
                    // as skipped.
                    results.ok += 1;
                    continue;
                }

                // Update database
                log.Info($"{results:progress} Marking inactive agent {s} "
                            + $"as deleted");
                Debug.Assert(!dryrun, "don't be here");
                database.UpdateAgentAsDeleted(agent, svc_creds.Username);
                results.ok += 1;
                // end Loop 2
            }
            log.Info($"Done deleting inactive agents. Results: {results:summary}");
        }

        /*
         * Deletes the container associated with the passed agent.
         * Throws exceptions to indicate skip/failure cases.
         */
        void DeleteAgentContainer(DeletedAgent agent)
        {
            // Local variables are confusing - keep things codumented and direct.
            var u = agent.UserName;
            var agent_id = agent.ID.ToString();
            var container = agent.ContainerName;
            var todo_desc = agent.TodoDesc();

            log.Debug("Beginning deletion process for " + todo_desc);
            // This switches the shared auth manager to the owner for the volume calls that follow.
            auth.AuthenticateAs(agent.UserName, agent.CloudAccountId);
            DorrevioVolumeManager volman = new DorrevioVolumeManager(agent.Datacenter);
            log.Debug("Collecting user details for " + todo_desc);
            CFAccountMetaData acct = volman.GetCFAccountDetails();
            // This is the baseline for the post-delete count check.
            long ct_containers_pre = acct.ContainerCount;

            log.Debug("Collecting container details for " + todo_desc);
            Container cinfo = volman.GetContainerDetails(container);
            if (cinfo != null) {
                todo_desc = $"{u}::{agent_id}::{cinfo}";
            } else {
                // The container might not exist if the API didn't create it successfully due
                // to account migrations, a bug in the API, or some other issue.
                //
                // We still want to mark
                // the agent as data_deleted, though, because part of the reason the
                // container doesn't exist might be that it was told to delete but had
                // a problem.  PollApi won't clean up non_existent containers.
                todo_desc += " (nonexistent?)";

            }

            // A null cinfo makes the comparison false, so a nonexistent container is never skipped
            // for size.
            if (cinfo?.Size > max_size) {
                throw new DelSkip($"size limit exceeded; {cinfo.Size} bytes > {max_size}");
            }

            log.Debug("Doing bogosity checks for " + todo_desc);
            // NB: DataAccess methods can be skipped if Datacenter is null. (Leaving an orphaned 
            // container
            // behind.)  So, just fix up these records before continuing.
            //
            // I'm of the opinion that this should not have happened and shouldn't be
            // possible, so I'm not going to try to fix it in the database.  Just warn.
            if(agent.Datacenter == null) {
                // This patches only the in-memory record so that the later DB update has a
                // datacenter.
                log.Warn($"Null datacenter for {u}::{agent_id}; using {volman.Region}");
                agent.Datacenter = volman.Region;
            }
            // Sanity checks out of the way.  Now do the deletion
            string s = "Deleting container " + todo_desc;
            // Every check above has run by this point, so a dry run reports the same skips and
            // failures a real run would.
            if (dryrun) { throw new DrySkip(s); }

            log.Info($"{results:progress} {s}");
            Debug.Assert(!dryrun, "someone is about to be eaten by a grue");
            // A false return is counted as a failure and the agent is not marked as data-deleted.
            var deleted = volman.DeleteVolume(container);
            if (!deleted) {                 // Refuses to delete the volume
                throw new DelFailed("deletion failed");
            }

            // Validate that everything's sane
            log.Debug("Running post-delete sanity checks for " + todo_desc);
            // This catches obvious failure... and auth errors
            acct = volman.GetCFAccountDetails();
            log.Debug("Checking user still exists");
            if (acct == null) {
                log.Fatal($"Something is horribly wrong. User '{u}' missing"
                           + $" after container deletion. We may have deleted the"
                           + $" user instead of the container. Scream and die");
                // This ends the process at once and abandons the remaining agents of both passes.
                Environment.Exit(1);
            }

            // Catch failures where it lies and doesn't actually delete a container.

            log.Debug("Checking post-delete container count");
            // Example: 7 containers before deletion and an existing container give 6 expected; a
            // nonexistent one keeps 7.
            long ct_expected = ct_containers_pre - ((cinfo == null) ? 0 : 1);
            long ct_containers_post = acct.ContainerCount;
            if (ct_containers_post != ct_expected) {
                // Shouldn't happen, but...
                log.Warn($"Expected {ct_expected} containers after "
                             + $"deletion of {todo_desc}; account actually has {ct_containers_post} "
                             + $"(this may be fine if the user is doing something "
                             + $"unrelated with their containers right now)");
            }


            log.Debug("Checking that container is gone");
            // A mismatched count only warns, but a surviving container fails the agent.
            if (volman.ContainerExists(container)) {
                // Shouldn't happen, but...
                throw new DelFailed("container still present after deletion");
            }

            log.Debug($"Marking agent {agent.ID} as data-deleted in the DB");
            // Must come after the owner's volume calls and before the DB write, which runs as the
            // service user.
            AuthenticateServiceUser();
            agent.IsCloudDataDeleted = true;
            // The snapshot is recorded even if the DB update throws. The exception still
            // propagates after it.
            try {
                database.UpdateAgentAsDataDeleted(agent, svc_creds.Username);
            } finally {
                caudit.RecordContainerSnapshot(agent);
            }
            log.Debug("Sanity checks pass; done with " + todo_desc);
        }

        // In the DB, the container's owner doesn't exist. Mark it as being deleted in
        // the DB but don't try to delete the container.  Expected when the container
        // hasn't been deleted in time and the user has modifications.
        void ProcessInvalidUserContainer(DeletedAgent agent)
        {
            // This path never touches cloud storage. It only updates the DB and records a
            // snapshot.
            string todo_desc = agent.TodoDesc();
            string s = "Marking container " + todo_desc
                       + " owned by invalid user " + agent.UserName
                       + " as data-deleted";
            if (dryrun) { throw new DrySkip(s); }

            log.Info($"{results:progress} {s}");
            Debug.Assert(!dryrun, "operation somehow reached despite dryrun; scream and die");

            DataAccessMA.UpdateAgentForInvalidUsers(agent);
            agent.IsCloudDataDeleted = true;
            caudit.RecordContainerSnapshot(agent);
            return;
        }

        /*
         *  Deletes all of the given (container) agents.
         */
        void DeleteContainers(List<DeletedAgent> agents)
        {
            if (agents.Count == 0) {
                log.Info("Skipping container deletion (no containers to delete)");
                return;
            }

            log.Info($"Beginning container deletion ({agents.Count} containers)");

            // Divide these by owner to amortize the login and minimize ratelimiting
            foreach (var g in agents.GroupBy(
                                    a => new { a.UserName, a.CloudAccountId })) {
                // Authenticate the agent's owner using the agent's cloud_servers instance & user id.
                var u = g.Key.UserName;
                var id = g.Key.CloudAccountId;
                LoginTicketData acctinfo = null;
                // Chosen once per owner group. A login failure swaps it for a handler that marks
                // or fails every remaining agent in the group.
                Action<DeletedAgent> deleter = DeleteAgentContainer;

                // This is one login per owner group, so agents sharing an owner reuse the same
                // token.
                try {
                    acctinfo = auth.AuthenticateAs(u, id);
                } catch (BadAccount e) {
                    log.Error($"{results:progress} marking {g.Count()}"
                              + $"\n                             agents owned by {u} as data-deleted "
                              + $"\n                             ({e.Message})".CleanMsg());
                    // The owner account is invalid, so its containers are only marked as
                    // data-deleted and not deleted.
                    deleter = ProcessInvalidUserContainer;
                } catch (Exception e) when (e.IsAuthErr()) {
                    log.Error($"{results:progress} Failing {g.Count()}"
                              + $"\n                             agents owned by {u} ({e.Message})".CleanMsg());
                    // Every agent in this group is counted as failed without any further API
                    // calls.
                    deleter = a => throw new DelFailed("owner failed auth");
                }

                foreach (var agent in g) {
                    var todo_desc = agent.TodoDesc();

                    // This is null when the group login failed, and the tokens are then left
                    // untouched.
                    if (acctinfo != null) {
                        // These properties are set here so they're available to
                        // login callbacks
                        agent.CloudAuthToken = acctinfo.CloudFilesToken;
                        agent.CloudServersBaseUrl = acctinfo.CloudServersBaseUrl;
                    }

                    // NOTE: Outcomes: Handles auth errs, throwns skippables/other errors,
                    // throws failures, nothing if success.
                    try {
                        // Exceptions not matched by the filters below escape and abort the run, so
                        // results.done would then fall short of items.
                        deleter(agent);
                        results.ok++;
                    } catch (Exception e) when (e.IsAuthErr()) {
                        string s = "Auth failure deleting " + todo_desc;
                        s = $"{s} (" + ((e as WebException)?.Summary() ?? e.Message) + ")";
                        log.Error($"{results:progress} {s}");
                        // After an auth failure mid-group, the rest of this owner's agents fail
                        // fast. The next group starts with a fresh deleter.
                        deleter = a => throw new DelFailed("owner failed auth");
                        results.failed += 1;
                    } catch (DrySkip e) {
                        // DrySkip must be caught before DelSkip, or the C# compiler rejects the
                        // later, more specific clause.
                        log.Info($"{results:progress} {e.Message})");
                        results.skipped += 1;
                    } catch (DelFailed e) {
                        log.Error($"{results:progress} Failed to delete {todo_desc} ({e.Message})");
                        results.failed += 1;
                    } catch (DelError e) {
                        log.Warn($"{results:progress} Error deleting {todo_desc} ({e.Message})");
                        results.errors++;
                    } catch (DelSkip e) {
                        log.Info($"{results:progress} Skipping {todo_desc} ({e.Message})");
                        results.skipped += 1;
                    }
                }
            }
            log.Info($"Done deleting containers. Results: {results:summary}");
            // Holds only if every agent reached exactly one counter above.
            Debug.Assert(results.done == results.items);
        }

        /// <summary>
        /// Throws if the login fails, which ends the run. It is called before each phase of DB
        /// access.
        /// </summary>
        void AuthenticateServiceUser()
        {
            log.Debug("Authing service user " + svc_creds.Username);
            LoginTicketData st = auth.Authenticate(svc_creds);
            if (st == null || !st.IsAuthenticated)
                throw new AuthenticationException("Couldn't auth service user "
                                                  + svc_creds.Username);
        }
    }



    internal static class Extensions
    {
        /// <summary>
        /// Whether the host server of this agent still exists.
        /// </summary>
        /// <param name="agent"></param>
        /// <returns></returns>
        public static bool ServerExists(this DeletedAgent agent)
        {
            // Only OpenStack hosts can be probed. The query uses the owner's base URL set in the
            // first agent loop.
            if (agent.HostServerType == HostServerType.OpenStack) {
                OpenStackServers openStackServers 
                    = new OpenStackServers(agent.CloudServersBaseUrl);
                return openStackServers.ServerExists(agent.HostServerId);
            }
            return false;
        }

        public static string TodoDesc(this DeletedAgent agent)
        {
            var id = agent.ID.ToString();
            var u = agent.UserName;
            var c = agent.ContainerName;
            // Keeps the text after the last underscore. "a_b_c" gives "c", and a name with no
            // underscore is kept whole. A null ContainerName throws here.
            var cshort = c.Split("_").Last();
            return $"{u}::{id}::{cshort}";
        }

        /*
         * Does `ex` indicate some kind of authentication failure?
         * AuthError indicates auth failures more or less directly.
         * Of direct web request exceptions, 401s are always due to auth failures.
         * 403s aren't documented as being due to auth failures, but Gallerel SNET uses them
         * that way.
         */
        public static bool IsAuthErr(this Exception ex)
        {
            // Status codes 401, 403 and 497 all count as auth failures. So do AuthError and a
            // wrapped AuthenticationException.
            var code = ex.RespCode();
            return (   ex is AuthError
                   || ex.Unwrapped() is AuthenticationException
                   || code == HttpStatusCode.Unauthorized
                   || code == HttpStatusCode.Forbidden
                   || code == (HttpStatusCode)497
                   );
        }
    }
}
