// Stand-in of the engine's API (not the engine): mod systems, the core API, logging, events, network channels and
// the common enums, written from what the mod calls. The host program (stubs/Host) implements the interfaces.
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Spear, Bow, Shears, Sickle, Hoe, Saw, Chisel, Scythe, Sling, Wrench, Probe, Meter, Drill, Mallet }
    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }
    public enum EnumItemClass { Block, Item }
    public enum EnumGameMode { Guest, Survival, Creative, Spectator }
    [Flags] public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }
    public enum EnumWorldAccessResponse { Granted, InSafeZone, InWilderness, NoPrivilege, NotEnoughLandClaims, DeniedByMod, LandClaimed }
    public enum EnumMouseButton { Left, Middle, Right, None = 255 }
    public enum EnumChatType { CommandSuccess, CommandError, OwnMessage, OthersMessage, Notification, AllGroups, JoinLeave }
    public enum EnumInteractMode { Attack, Interact }
    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }
    public enum EnumBlastType { OreBlast, RockBlast, EntityBlast }
    public enum EnumClientState { Offline, Connecting, Connected, Playing, Queued }
    public enum EnumChunkRenderPass { Opaque, OpaqueNoCull, BlendNoCull, Transparent, Liquid, TopSoil, Meta }
    public enum EnumAnimationBlendMode { Add, Average, AddAverage }
    public enum EnumHighlightBlocksMode { Absolute, CenteredToSelectedBlock, AttachedToSelectedBlock, CenteredToBlockSelectionIndex, AttachedToBlockSelectionIndex }
    public enum EnumHighlightShape { Arbitrary, Cube, Cylinder, Ball, Cubes }
    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Explosion, Suicide, Internal, Entity, Weather, Unknown }
    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury }

    public delegate bool ActionConsumable<T>(T t);

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(Server.ICoreServerAPI api) { }
        public virtual void StartClientSide(Client.ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Audit(string format, params object[] args);
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
    }

    public interface INetworkChannel
    {
        INetworkChannel RegisterMessageType<T>();
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public interface IClassRegistryAPI
    {
        Entities.Entity CreateEntity(Entities.EntityProperties entityType);
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        INetworkAPI Network { get; }
        IEventAPI Event { get; }
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockEntityType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterItemClass(string className, Type itemType);
        void RegisterEntity(string className, Type entity);
    }
}
