using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess
{
    public static class MachineAgentDataAccess
    {
        // The agent's owner is unknown to the cloud: its data is gone with it.
        public static void UpdateAgentForInvalidUsers(DeletedAgent agent)
        {
            Database.Execute("UPDATE machine_agents SET is_cloud_data_deleted = 1 WHERE id = @id", ("@id", agent.ID));
        }
    }
}
