/*
 * Writes one row to container_audit for each call, copying the agent's id, container name,
 * datacenter and cloud-data-deleted flag together with the time it is given.
 */
using System;

using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess.ContainerAudit
{
    public class ContainerAuditDataAccess
    {
        public void InsertSnapshot(DeletedAgent agent, DateTime recordedAt)
        {
            // The time is stored as round-trip ("o") text, which keeps its kind and its full
            // precision.
            Database.Execute("INSERT INTO container_audit (agent_id, container_name, datacenter,"
                             + " is_cloud_data_deleted, recorded_at) VALUES (@id, @c, @dc, @del, @at)",
                             ("@id", agent.ID), ("@c", agent.ContainerName), ("@dc", agent.Datacenter),
                             ("@del", agent.IsCloudDataDeleted), ("@at", recordedAt.ToString("o")));
        }
    }
}
