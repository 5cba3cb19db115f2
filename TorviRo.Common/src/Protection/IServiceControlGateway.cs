/*
 * Sets and clears a service's recovery settings and reads or writes its DACL as SDDL text.
 */
namespace TorviRo.Common.Protection;

public interface IServiceControlGateway
{
    void ConfigureRecovery(string serviceName);

    string? GetServiceDacl(string serviceName);

    void SetServiceDacl(string serviceName, string sddl);

    void ClearRecovery(string serviceName);
}
