using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;

namespace FreshWorld.Backend;

internal static class MaintenanceSave
{
    /// <summary>
    /// Saves the world and yields each frame until the save has finished, calling requireWorld each
    /// frame. Only unpaused time counts toward the timeout: a save that takes 200 s of which 50 s
    /// were paused fails against a timeout of 180 s only after 230 s.
    /// </summary>
    public static IEnumerator Run(ZNet network, ZoneSystem zones, Action requireWorld, Action<string> log,
        string reason, float timeoutSeconds)
    {
        requireWorld();
        // The save must be of the zones that the job works on.
        if (zones != ZoneSystem.instance) throw new InvalidOperationException("The world could not be saved " + reason + " because its zones changed.");
        log("Saving the world " + reason + ".");
        network.Save();
        var waiting = Stopwatch.StartNew();
        while (network.IsSaving())
        {
            requireWorld();
            if (Time.timeScale <= 0f) waiting.Stop();
            else waiting.Start();
            if (waiting.Elapsed.TotalSeconds > timeoutSeconds) throw new TimeoutException("The world save " + reason + " did not finish in time.");
            yield return null;
        }
        requireWorld();
        log("Saved the world " + reason + ".");
    }
}
