namespace AssemblySuite.Elevator.Common;
public interface IGetProxySettings
{
    /// <summary>
    /// Nullable result; callers must handle getting no settings back.
    /// </summary>
    ProxySettings? FromProxyStrings(string proxyAesBase64, string proxyBase64);
}
