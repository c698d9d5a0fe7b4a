using System.Diagnostics.CodeAnalysis;

namespace AssemblySuite.Elevator.Common;

/// <summary>
/// NotFound is 0, so it is also the default value of this enum.
/// </summary>
public enum FindElevatorResult
{
    NotFound,
    Global,
    Local
}
