namespace AssemblySuite.Elevator.Common;

/// <summary>
/// Serialized as JSON by property name, so renaming a property makes earlier tokens lose that
/// value.
/// </summary>
public class ProxySettings
{
    public string? Server { get; set; }
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string? Domain { get; set; }
}
