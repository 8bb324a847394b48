// Stand-in for the maker's NanoDropOne security interfaces: the security service a host hands to headers.
namespace NanoDropOne.Clients.Core.Interfaces.Security
{
    public interface ISecurityService
    {
    }
}
