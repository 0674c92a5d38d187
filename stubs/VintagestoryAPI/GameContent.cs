// Stand-in of the engine's API (not the engine): the base game's ignition interface, as the mod implements it.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public enum EnumIgniteState { NotIgnitable, NotIgnitablePreventDefault, Ignitable, IgniteNow }

    public interface IIgnitable
    {
        EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting);
        void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling);
        EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting);
    }
}
