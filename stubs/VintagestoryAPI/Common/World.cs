// Stand-in of the engine's API (not the engine): the world, block and chunk access, claims and players, as the mod
// calls them. The host program (stubs/Host) implements these over an in-memory world.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        IList<Block> Blocks { get; }
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        ILandClaimAPI Claims { get; }
        IClassRegistryAPI ClassRegistry { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IPlayer PlayerByUid(string playerUid);

        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation code);
        Item GetItem(AssetLocation code);
        Item[] SearchItems(AssetLocation wildcard);
        Block[] SearchBlocks(AssetLocation wildcard);
        EntityProperties GetEntityType(AssetLocation entityCode);

        void SpawnEntity(Entity entity);
        void DespawnEntity(Entity entity, EntityDespawnData despawnData);
        Entity GetEntityById(long entityId);
        Entity[] GetEntitiesInsideCuboid(BlockPos startPos, BlockPos endPos, ActionConsumable<Entity> matches = null);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);

        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1);
        void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
        void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null);
        void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
        void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos position);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack = null);
        void ExchangeBlock(int blockId, BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        void MarkBlockDirty(BlockPos pos);
        void MarkBlockEntityDirty(BlockPos pos);
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
    }

    public interface IWorldChunk
    {
        byte[] GetModdata(string key);
        void SetModdata(string key, byte[] data);
        void MarkModified();
    }

    public class LandClaim
    {
        public string OwnedByPlayerUid;
        public string LastKnownOwnerName;
        /// <summary>
        /// This stub gives a claim one box from Start to End; in Vintage Story a claim holds a list
        /// of areas.
        /// </summary>
        public BlockPos Start, End;
    }

    public interface ILandClaimAPI
    {
        LandClaim[] Get(BlockPos pos);
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
        EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        bool TryGiveItemstack(ItemStack itemstack);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        IWorldPlayerData WorldData { get; }
    }
}
