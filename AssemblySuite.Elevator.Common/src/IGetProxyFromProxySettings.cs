using System.Net;

namespace AssemblySuite.Elevator.Common;
public interface IGetProxyFromProxySettings
{
    /// <summary>
    /// May return null, so callers must handle getting no proxy.
    /// </summary>
    IWebProxy? AsWebProxy(ProxySettings proxySettings);
}
