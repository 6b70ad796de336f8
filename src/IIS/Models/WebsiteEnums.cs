/*
 * Enums for a site's managed runtime and its binding protocol.
 */
namespace Setup.Common.IIS.Models
{
    public enum ManagedRuntimeVersion
    {
        NetFrameworkV4,
        NetCore
    }

    public enum BindingType
    {
        http,
        https
    }
}
