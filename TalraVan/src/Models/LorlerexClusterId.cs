/*
 * Cluster choice, numbered 0 to 2; RuCluster is the default.
 */
namespace TalraVan.Models
{
    public enum LorlerexClusterId
    {
        RuCluster,
        UsCluster,
        DataCenter
    }
}
