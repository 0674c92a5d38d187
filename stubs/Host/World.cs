// Stand-in of the game program (not the game): one side's view of the in-memory world: blocks on a shared grid,
// this side's block entities, entities, chunk mod data, claims and players; sounds and particles are only recorded.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Host
{
    /// <summary>A dropped item stack lying in the world.</summary>
    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
        public override bool IsInteractable => false;
    }

    public class Chunk : IWorldChunk
    {
        readonly Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();
        public byte[] GetModdata(string key) => data.GetValueOrDefault(key);
        public void SetModdata(string key, byte[] value) => data[key] = value;
        /// <summary>
        /// Does nothing here; the game flags the chunk so that its changes are saved.
        /// </summary>
        public void MarkModified() { }
    }

    public class Inventory : IPlayerInventoryManager
    {
        public readonly ItemSlot[] Hotbar = Enumerable.Range(0, 10).Select(_ => new ItemSlot()).ToArray();
        public int Active;
        public ItemSlot ActiveHotbarSlot => Hotbar[Active];
        public bool TryGiveItemstack(ItemStack st)
        {
            foreach (var s in Hotbar)
                if (s.Itemstack != null && s.Itemstack.Code.Equals(st.Code) && s.Itemstack.StackSize + st.StackSize <= (st.Collectible?.MaxStackSize ?? 64))
                { s.Itemstack.StackSize += st.StackSize; return true; }
            var empty = Hotbar.FirstOrDefault(s => s.Itemstack == null);
            if (empty == null) return false;
            empty.Itemstack = st;
            return true;
        }
    }

    public class PlayerData : IWorldPlayerData { public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival; }

    /// <summary>A player as one side sees it; both sides share the inventory and game mode.</summary>
    public class Player : IServerPlayer, IClientPlayer
    {
        public string PlayerUID { get; set; }
        public string PlayerName { get; set; }
        public EntityPlayer Entity { get; set; }
        public Inventory Inv;
        public PlayerData Data;
        public IPlayerInventoryManager InventoryManager => Inv;
        public IWorldPlayerData WorldData => Data;
        public EntitySelection CurrentEntitySelection { get; set; }
        public string LanguageCode => "en";
        public EnumClientState ConnectionState => EnumClientState.Playing;
        /// <summary>
        /// Every privilege is granted here, whereas the game checks the player's role and the
        /// privileges given to that player.
        /// </summary>
        public bool HasPrivilege(string privilegeCode) => true;
        public void SendIngameError(string errorCode, string message = null, params object[] langparams)
            => Game.Out($"[notice to {PlayerName}] {message ?? Lang.Get(errorCode, langparams)}");
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
            => Game.Out($"[chat to {PlayerName}] {message}");
    }

    public class Claim { public string Owner; public BlockPos Lo, Hi; }

    public class World : IClientWorldAccessor, IBlockAccessor, ILandClaimAPI
    {
        public readonly SideApi S;
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new Dictionary<BlockPos, BlockEntity>();
        public readonly Dictionary<long, Entity> Entities = new Dictionary<long, Entity>();
        public readonly Dictionary<(int, int, int), Chunk> Chunks = new Dictionary<(int, int, int), Chunk>();
        public readonly HashSet<BlockPos> DirtyBlockEntities = new HashSet<BlockPos>();
        public readonly Dictionary<long, EntityDespawnData> Despawned = new Dictionary<long, EntityDespawnData>();
        public readonly Dictionary<int, int> Highlights = new Dictionary<int, int>();
        public int Particles;
        public List<Block> BlockList = new List<Block>();
        public List<Item> ItemList = new List<Item>();
        public Dictionary<string, EntityProperties> EntityTypes = new Dictionary<string, EntityProperties>();
        public Dictionary<string, Block> BlocksByCode = new Dictionary<string, Block>();
        public Dictionary<string, Item> ItemsByCode = new Dictionary<string, Item>();
        Game G => S.Game;

        public World(SideApi side) { S = side; }
        public ICoreAPI Api => S;
        public EnumAppSide Side => S.Side;
        public ILogger Logger => S.Logger;
        public IBlockAccessor BlockAccessor => this;
        public IList<Block> Blocks => BlockList;
        public Random Rand => G.Rand;
        public long ElapsedMilliseconds => G.Ms;
        public ILandClaimAPI Claims => this;
        public IClassRegistryAPI ClassRegistry => S;
        public IPlayer[] AllOnlinePlayers => G.Players.Select(p => (IPlayer)PlayerOf(p)).ToArray();
        public IPlayer PlayerByUid(string playerUid) => G.Players.Where(p => p.Server.PlayerUID == playerUid).Select(PlayerOf).FirstOrDefault();
        public Player PlayerOf(Game.PlayerPair p) => Side == EnumAppSide.Server ? p.Server : p.Client;
        public IClientPlayer Player => G.Players[0].Client;

        public Block GetBlock(int blockId) => blockId >= 0 && blockId < BlockList.Count ? BlockList[blockId] : null;
        public Block GetBlock(AssetLocation code) => code == null ? null : BlocksByCode.GetValueOrDefault(code.ToString());
        public Item GetItem(AssetLocation code) => code == null ? null : ItemsByCode.GetValueOrDefault(code.ToString());
        public Item[] SearchItems(AssetLocation wildcard) => ItemList.Where(i => WildcardUtil.Match(wildcard, i.Code)).ToArray();
        public Block[] SearchBlocks(AssetLocation wildcard) => BlockList.Where(b => b.Code != null && WildcardUtil.Match(wildcard, b.Code)).ToArray();
        public EntityProperties GetEntityType(AssetLocation entityCode) => EntityTypes.GetValueOrDefault(entityCode.ToString());

        // ---- entities ----
        public void SpawnEntity(Entity entity)
        {
            if (entity.EntityId == 0) entity.EntityId = G.NextEntityId++;
            entity.World = this;
            entity.Initialize(entity.Properties, S, 0);
            Entities[entity.EntityId] = entity;
        }
        public void DespawnEntity(Entity entity, EntityDespawnData despawnData)
        {
            entity.Alive = false;
            if (!Entities.Remove(entity.EntityId)) return;
            Despawned[entity.EntityId] = despawnData;
            entity.OnEntityDespawn(despawnData);
        }
        public Entity GetEntityById(long entityId) => Entities.GetValueOrDefault(entityId);
        static Cuboidd Box(Entity e) => e.SelectionBox.ToDouble().Translate(e.Pos.X, e.Pos.Y, e.Pos.Z);
        public Entity[] GetEntitiesInsideCuboid(BlockPos startPos, BlockPos endPos, ActionConsumable<Entity> matches = null)
            => Entities.Values.ToList().Where(e =>
            {
                var b = Box(e);
                return b.X2 > startPos.X && b.X1 < endPos.X && b.Y2 > startPos.Y && b.Y1 < endPos.Y && b.Z2 > startPos.Z && b.Z1 < endPos.Z && (matches == null || matches(e));
            }).ToArray();
        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => Entities.Values.ToList().Where(e =>
            {
                double dx = e.Pos.X - position.X, dz = e.Pos.Z - position.Z;
                return dx * dx + dz * dz <= horRange * horRange && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e));
            }).ToArray();
        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => GetEntitiesAround(position, horRange, vertRange, matches).OrderBy(e => e.Pos.DistanceTo(position)).FirstOrDefault();
        /// <summary>
        /// The velocity argument is ignored, so the dropped item starts at rest, unlike the game,
        /// which gives it that motion.
        /// </summary>
        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            if (Side != EnumAppSide.Server || itemstack == null) return null;
            var e = new EntityItem { Itemstack = itemstack, Properties = G.ItemEntityType };
            e.Pos.X = position.X; e.Pos.Y = position.Y; e.Pos.Z = position.Z;
            SpawnEntity(e);
            Game.Out($"[drop] {itemstack} at {position.X:0.#} {position.Y:0.#} {position.Z:0.#}");
            return e;
        }
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay) => S.Events.RegisterCallback(onDelayedCallback, millisecondDelay);

        // ---- sounds, particles and highlights are recorded ----
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => Game.Out($"[{(Side == EnumAppSide.Server ? "server" : "client")} sound] {location} at {posx:0.#} {posy:0.#} {posz:0.#}");
        /// <summary>
        /// The pitch is ignored and the sound is only printed, while the game plays it at the given
        /// pitch.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer, float pitch, float range = 32, float volume = 1)
            => PlaySoundAt(location, posx, posy, posz, dualCallByPlayer, true, range, volume);
        public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null) => Particles++;
        public void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null) => Particles++;
        public void SpawnCubeParticles(Vec3d pos, ItemStack item, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) => Particles++;
        public void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) => Particles++;
        public void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1f)
            => Highlights[slotId] = blocks.Count;
        public void AddCameraShake(float strength) { ((ClientSide)S).Shakes++; ((ClientSide)S).Shake += strength; }

        /// <summary>
        /// Samples the view ray every 0.05 blocks, and the first interactable entity box or block
        /// collision box that contains a sample wins. The reported face is always up, unlike the
        /// game, which gives the face actually hit.
        /// </summary>
        public void RayTraceForSelection(Vec3d fromPos, float pitch, float yaw, float range, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null)
        {
            var dir = new EntityPos { Yaw = yaw, Pitch = pitch }.GetViewVector();
            blockSelection = null; entitySelection = null;
            for (double d = 0; d <= range; d += 0.05)
            {
                var p = fromPos.AddCopy(dir.X * d, dir.Y * d, dir.Z * d);
                var hit = Entities.Values.FirstOrDefault(e => e.IsInteractable && (efilter == null || efilter(e)) && Box(e).ShortestDistanceFrom(p.X, p.Y, p.Z) <= 0);
                if (hit != null) { entitySelection = new EntitySelection { Entity = hit, Position = p }; return; }
                var bp = new BlockPos((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z));
                var b = GetBlock(bp);
                if (b == null || b.Id == 0 || (bfilter != null && !bfilter(bp, b))) continue;
                var boxes = b.GetCollisionBoxes(this, bp);
                double lx = p.X - bp.X, ly = p.Y - bp.Y, lz = p.Z - bp.Z;
                if (boxes == null || !boxes.Any(c => lx >= c.X1 && lx <= c.X2 && ly >= c.Y1 && ly <= c.Y2 && lz >= c.Z1 && lz <= c.Z2)) continue;
                blockSelection = new BlockSelection { Position = bp, HitPosition = new Vec3d(lx, ly, lz), Face = BlockFacing.UP };
                return;
            }
        }

        // ---- blocks ----
        public Block GetBlock(BlockPos pos) => GetBlock(G.BlockId(pos));
        public BlockEntity GetBlockEntity(BlockPos position) => BlockEntities.GetValueOrDefault(position);
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack = null)
        {
            var key = pos.Copy();
            var old = GetBlock(key);
            if (old != null && old.Id != 0 && old.Id != blockId && Side == EnumAppSide.Server) old.OnBlockRemoved(this, key);
            G.Grid[(key.X, key.Y, key.Z)] = blockId;
            foreach (var w in G.Worlds) w.Placed(key);
        }
        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            G.Grid[(pos.X, pos.Y, pos.Z)] = blockId;
            foreach (var w in G.Worlds) if (w.BlockEntities.TryGetValue(pos, out var be)) be.Block = w.GetBlock(blockId);
        }
        /// <summary>Creates or removes this side's block entity after a block change.</summary>
        public void Placed(BlockPos pos)
        {
            var b = GetBlock(pos);
            BlockEntities.TryGetValue(pos, out var be);
            if (be != null && (b?.EntityClass == null || b.EntityClass != be.Block?.EntityClass)) { BlockEntities.Remove(pos); be.OnBlockRemoved(); be = null; }
            if (be == null && b?.EntityClass != null && S.BlockEntityClasses.TryGetValue(b.EntityClass, out var t))
            {
                be = (BlockEntity)Activator.CreateInstance(t);
                be.Pos = pos.Copy(); be.Block = b;
                BlockEntities[be.Pos] = be;
                be.Initialize(S);
            }
            else if (be != null) be.Block = b;
        }
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => GetBlock(pos)?.OnBlockBroken(this, pos.Copy(), byPlayer, dropQuantityMultiplier);
        /// <summary>
        /// Does nothing here; the game has the block redrawn and sent again to clients.
        /// </summary>
        public void MarkBlockDirty(BlockPos pos) { }
        public void MarkBlockEntityDirty(BlockPos pos) => DirtyBlockEntities.Add(pos.Copy());
        /// <summary>
        /// Any chunk at non-negative coordinates is created on first request and never unloaded.
        /// The game returns null for chunks that are not loaded.
        /// </summary>
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ)
            => chunkX < 0 || chunkY < 0 || chunkZ < 0 ? null : Chunks.TryGetValue((chunkX, chunkY, chunkZ), out var c) ? c : Chunks[(chunkX, chunkY, chunkZ)] = new Chunk();
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => GetChunk(pos.X / GlobalConstants.ChunkSize, pos.Y / GlobalConstants.ChunkSize, pos.Z / GlobalConstants.ChunkSize);

        // ---- claims ----
        public LandClaim[] Get(BlockPos pos) => G.Claims.Where(c => Inside(c, pos)).Select(c => new LandClaim { OwnedByPlayerUid = c.Owner, Start = c.Lo, End = c.Hi }).ToArray();
        static bool Inside(Claim c, BlockPos p) => p.X >= c.Lo.X && p.X <= c.Hi.X && p.Y >= c.Lo.Y && p.Y <= c.Hi.Y && p.Z >= c.Lo.Z && p.Z <= c.Hi.Z;
        /// <summary>
        /// The access flag is ignored, and only the claim's owner passes, whereas the game also
        /// lets in players and groups the owner has given access.
        /// </summary>
        public EnumWorldAccessResponse TestAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
            => G.Claims.Any(c => Inside(c, pos) && c.Owner != player?.PlayerUID) ? EnumWorldAccessResponse.LandClaimed : EnumWorldAccessResponse.Granted;
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag)
        {
            if (TestAccess(player, pos, accessFlag) == EnumWorldAccessResponse.Granted) return true;
            if (Side == EnumAppSide.Server) Game.Out($"[notice to {player?.PlayerName}] This area is claimed by someone else.");
            return false;
        }
    }
}
