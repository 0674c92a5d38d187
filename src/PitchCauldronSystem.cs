/*
 * Registers the cauldron block and its block entity under one shared class code, on both client
 * and server.
 */
using Vintagestory.API.Common;

namespace BraveRia
{
    public class PitchCauldronSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("BraveRia.PitchCauldron", typeof(BlockPitchCauldron));
            api.RegisterBlockEntityClass("BraveRia.PitchCauldron", typeof(BEPitchCauldron));
        }
    }
}
