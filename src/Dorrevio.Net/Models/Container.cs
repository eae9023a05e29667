/*
 * Plain holders of Cloud Files figures read from response headers: a container's name and bytes
 * used, and an account's container count.
 */
namespace Dorrevio.Net.Models
{
    public class Container
    {
        public string Name { get; set; }
        public long Size { get; set; }          // Bytes used

        public override string ToString()
        {
            return $"{Name} ({Size} bytes)";
        }
    }

    public class CFAccountMetaData
    {
        public long ContainerCount { get; set; }
    }
}
