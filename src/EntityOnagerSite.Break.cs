/*
 * Destruction of an onager construction site: the part of what was deposited that SalvageShare
 * gives back (totalled per "class|code" over all slots, rounded down), the break effects, then
 * death.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace BraveRia;

public partial class EntityOnagerSite
{
    void Break(DamageSource src)
    {
        // Guards against a second break in the same tick dropping the salvage twice.
        if (!Alive) return;
        // Errors while dropping items are logged, but Die still runs afterwards.
        try
        {
            // With share 0.5, 3 planks in one slot and 2 in another give back 2.
            var total = new Dictionary<string, int>();
            var by = WatchedAttributes.GetTreeAttribute(KDepBy);
            if (by != null)
                foreach (var slot in by.Keys)
                    if (by.GetTreeAttribute(slot) is ITreeAttribute t)
                        foreach (var k in t.Keys) total[k] = total.GetValueOrDefault(k) + t.GetInt(k);
            foreach (var kv in total)
            {
                int bar = kv.Key.IndexOf('|');
                if (bar > 0) SiegeHp.Drop(World, Pos.XYZ, kv.Key[(bar + 1)..], kv.Key[..bar], (int)(kv.Value * P.SalvageShare));
            }
            SiegeHp.BreakFx(this);
        }
        catch (Exception ex) { Api.Logger.Warning("[braveria] закладка онагра, разрушение: {0}", ex); }
        Die(EnumDespawnReason.Death, src);
    }
}
