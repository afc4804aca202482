using System;
using System.Collections.Generic;

namespace FreshWorld.Engine;

/// <summary>
/// What a dungeon adapter decided before the reset: which objects stay, which dungeon content goes
/// although it lies outside the reset zones, a check to run again right before deleting, and a
/// check that nothing of a reset dungeon survived.
/// </summary>
internal sealed class DungeonResetPlan(Func<ZDO, bool> retain, HashSet<ZDO> deletedContent, Action validate, Action confirm)
{
    public bool Retains(ZDO zdo) => retain(zdo);
    public IReadOnlyCollection<ZDO> DeletedContent => deletedContent;
    public void Validate() => validate();
    public void Confirm() => confirm();
}

/// <summary>A dungeon cannot be reset whole, so the reset stops before anything is deleted.</summary>
internal sealed class DungeonResetBlockedException(string message) : InvalidOperationException(message);
