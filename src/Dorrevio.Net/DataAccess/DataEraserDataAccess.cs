/*
 * Reads and updates rows of machine_agents for the data eraser. Both queries go through GetAgents,
 * which opens its own connection and maps each row to a DeletedAgent in id order. Both updates go
 * through Database.Execute, with one connection per call. UpdateAgentAsDeleted sets is_deleted,
 * which moves a row out of GetInactiveAgents' results and, while is_cloud_data_deleted is 0, into
 * GetMachineAgentsMarkedForDataDeletion's. UpdateAgentAsDataDeleted then takes the row out of
 * both.
 */
using System;
using System.Collections.Generic;

using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess
{
    public class DataEraserDataAccess
    {
        // Agents deleted whose cloud data is not deleted yet.
        public List<DeletedAgent> GetMachineAgentsMarkedForDataDeletion()
        {
            return GetAgents("is_deleted = 1 AND is_cloud_data_deleted = 0");
        }

        // Inactive agents not deleted yet.
        public List<DeletedAgent> GetInactiveAgents()
        {
            return GetAgents("is_active = 0 AND is_deleted = 0");
        }

        public void UpdateAgentAsDeleted(DeletedAgent agent, string modifiedBy)
        {
            // Only is_deleted and modified_by change; no other field of the agent is written back.
            Database.Execute("UPDATE machine_agents SET is_deleted = 1, modified_by = @by WHERE id = @id",
                             ("@by", modifiedBy), ("@id", agent.ID));
        }

        // Also stores the datacenter, which the eraser fills in where it was null.
        public void UpdateAgentAsDataDeleted(DeletedAgent agent, string modifiedBy)
        {
            // A Datacenter that is still null is written as SQL NULL by Database.Execute.
            Database.Execute("UPDATE machine_agents SET is_cloud_data_deleted = 1, datacenter = @dc,"
                             + " modified_by = @by WHERE id = @id",
                             ("@dc", agent.Datacenter), ("@by", modifiedBy), ("@id", agent.ID));
        }

        /// <summary>
        /// The where text goes into the SQL as it stands, and both callers pass fixed clauses; rows
        /// come back ordered by id.
        /// </summary>
        static List<DeletedAgent> GetAgents(string where)
        {
            using var conn = Database.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id, user_name, cloud_account_id, machine_name, container_name, datacenter,"
                              + " host_server_type, host_server_id, is_deleted, is_cloud_data_deleted"
                              + $" FROM machine_agents WHERE {where} ORDER BY id";
            // The using declarations dispose the reader, then the command, then the connection,
            // when the method returns.
            using var r = cmd.ExecuteReader();
            var agents = new List<DeletedAgent>();
            while (r.Read()) {
                // Text maps SQL NULL to null, because GetString on a NULL column would throw
                // instead.
                string Text(int i) => r.IsDBNull(i) ? null : r.GetString(i);
                // host_server_type must be NULL or an exact, case-sensitive enum name such as
                // OpenStack. Any other text makes Enum.Parse throw, and the whole read fails.
                // CloudAuthToken and CloudServersBaseUrl are left null here.
                agents.Add(new DeletedAgent {
                    ID = r.GetInt32(0),
                    UserName = Text(1),
                    CloudAccountId = Text(2),
                    MachineName = Text(3),
                    ContainerName = Text(4),
                    Datacenter = Text(5),
                    HostServerType = Text(6) == null ? null : Enum.Parse<HostServerType>(Text(6)),
                    HostServerId = Text(7),
                    IsDeleted = r.GetBoolean(8),
                    IsCloudDataDeleted = r.GetBoolean(9)
                });
            }
            return agents;
        }
    }
}
