using System;

namespace FreshWorld.Backend;

/// <summary>
/// Open while one maintenance job (a reset or a repair) runs. A job enters at its start and leaves
/// at its end, also when it fails; a second job cannot enter while the first runs.
/// </summary>
internal static class MaintenanceGate
{
    public static bool IsActive { get; private set; }

    public static void Enter()
    {
        if (IsActive) throw new InvalidOperationException("The maintenance job could not start because another one is still running.");
        IsActive = true;
    }

    public static void Leave() => IsActive = false;
}
