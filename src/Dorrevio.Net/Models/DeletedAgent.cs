namespace Dorrevio.Net.Models
{
    public enum HostServerType
    {
        OpenStack
    }

    // A machine agent that the data eraser works on: a row of machine_agents.
    public class DeletedAgent
    {
        public int ID { get; set; }
        public string UserName { get; set; }
        public string CloudAccountId { get; set; }
        public string MachineName { get; set; }
        public string ContainerName { get; set; }
        public string Datacenter { get; set; }
        public HostServerType? HostServerType { get; set; }
        public string HostServerId { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsCloudDataDeleted { get; set; }

        // From the owner's login, while the agent is worked on.
        public string CloudAuthToken { get; set; }
        public string CloudServersBaseUrl { get; set; }
    }
}
