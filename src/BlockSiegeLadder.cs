/*
 * Blocks players from placing the siege ladder, while placement with no player stays open.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace BraveRia;

/// <summary>A siege ladder that players cannot place directly.</summary>
public class BlockSiegeLadder : BlockSiegeLadderBase
{
    public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer,
        BlockSelection blockSel, ref string failureCode)
    {
        // Placement without a player is allowed.
        if (byPlayer == null) return true;
        // Every player placement fails with this code, whatever the selection.
        failureCode = "lhinsignia:ladder-needhook";
        return false;
    }
}
