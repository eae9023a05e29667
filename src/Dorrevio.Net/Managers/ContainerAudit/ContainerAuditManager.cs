/*
 * Records audit snapshots of agents through the ContainerAuditDataAccess it is given, stamping
 * each snapshot with the current UTC time.
 */
using System;

using Dorrevio.Net.DataAccess.ContainerAudit;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.Managers.ContainerAudit
{
    public class ContainerAuditManager
    {
        readonly ContainerAuditDataAccess dataAccess;

        public ContainerAuditManager(ContainerAuditDataAccess dataAccess)
        {
            this.dataAccess = dataAccess;
        }

        // Records the agent's container as it stands now.
        public void RecordContainerSnapshot(DeletedAgent agent)
        {
            // Using UTC keeps the stored times free of the machine's local zone.
            dataAccess.InsertSnapshot(agent, DateTime.UtcNow);
        }
    }
}
