using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using FreshWorld.Backend;
using FreshWorld.Engine;

namespace FreshWorld;

/// <summary>
/// The start: registers the console commands, each of which runs its job as a coroutine inside
/// the maintenance gate.
/// </summary>
[BepInPlugin("org.bepinex.plugins.program", "Program", "1.0.0")]
internal sealed class ProgramPlugin : BaseUnityPlugin
{
    private const string ResetUsage = "Usage: reset_zones X Z [X Z ...], the whole-number x and z of each zone to reset.";

    private void Awake()
    {
        new Terminal.ConsoleCommand("reset_zones", "Resets zones so the game generates them afresh.", args =>
        {
            // Zones come as pairs of whole numbers: "reset_zones 0 0 2 -1" names zones (0, 0) and (2, -1).
            var words = args.Args;
            var zones = new HashSet<Vector2s>();
            int read = 1;
            while (read + 1 < words.Length && short.TryParse(words[read], CultureInfo.InvariantCulture, out short x) &&
                short.TryParse(words[read + 1], CultureInfo.InvariantCulture, out short z))
            {
                zones.Add(new Vector2s(x, z));
                read += 2;
            }
            if (zones.Count == 0 || read != words.Length)
            {
                args.Context.AddString(ResetUsage);
                return;
            }
            StartCoroutine(Maintain("Zone reset", new ZoneReset(zones, Logger.LogInfo).Run()));
        });
        new Terminal.ConsoleCommand("repair_pov", "Restores lost Path of Valheiman altars and halls gates from its world records.",
            _ => StartCoroutine(Maintain("PoV repair", Repair())));
    }

    private IEnumerator Repair()
    {
        var repair = new PathOfValheimRepair(RequireServer, Logger.LogInfo);
        yield return repair.Run();
        Logger.LogInfo(repair.Summary);
    }

    private static void RequireServer()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            throw new InvalidOperationException("The PoV repair stopped because this host is not the server.");
    }

    /// <summary>
    /// Runs a job inside the maintenance gate. The job's nested steps are run here, so that an
    /// exception in any of them stops the job, is logged with its message and leaves the gate.
    /// </summary>
    private IEnumerator Maintain(string name, IEnumerator job)
    {
        try
        {
            MaintenanceGate.Enter();
        }
        catch (InvalidOperationException e)
        {
            Logger.LogError(name + " did not start: " + e.Message);
            yield break;
        }
        var steps = new Stack<IEnumerator>();
        steps.Push(job);
        try
        {
            while (steps.Count > 0)
            {
                bool more;
                try
                {
                    more = steps.Peek().MoveNext();
                }
                catch (Exception e)
                {
                    Logger.LogError(name + " stopped: " + e.Message);
                    yield break;
                }
                if (!more) steps.Pop();
                else if (steps.Peek().Current is IEnumerator nested) steps.Push(nested);
                else yield return steps.Peek().Current;
            }
        }
        finally
        {
            foreach (var step in steps) (step as IDisposable)?.Dispose();
            MaintenanceGate.Leave();
        }
    }
}
