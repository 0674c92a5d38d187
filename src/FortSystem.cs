/*
 * Keeps per-block fortification hit points in each chunk's mod data, keyed by a block's index
 * inside its chunk, and lets siege impacts wear them down until the block breaks. Load caches the
 * parsed dictionary per chunk against the exact byte array it came from, and Save writes,
 * re-caches and pushes the new bytes to players who have that chunk, so clients see the same
 * marks. Marks come from placing a crafted fortified stack, which carries a flag and HP copied
 * from the blueprint, or from MarkMany over a zone. The behavior attached to every solid block
 * shows HP and drops the mark when the block is broken, exploded or removed. On the client, the
 * blueprint keeps one shared first corner: the first right-click sets it, and the second opens the
 * zone dialog with both corners.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using LHCore.Ui;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace BraveRia
{
    // === Оборонительные блоки ===
    // Данные укреплений - в чанке (moddata), сам блок не тронут.

    [ProtoContract] public class FortMark { [ProtoMember(1)] public int BlockId; [ProtoMember(2)] public float Hp; [ProtoMember(3)] public float MaxHp; }
    /// <summary>
    /// X, Y and Z are chunk coordinates, not block coordinates, and Data is the chunk's whole
    /// serialized mark dictionary, so each message replaces the client's copy outright.
    /// </summary>
    [ProtoContract] public class FortChunkMsg { [ProtoMember(1)] public int X; [ProtoMember(2)] public int Y; [ProtoMember(3)] public int Z; [ProtoMember(4)] public byte[] Data; }
    [ProtoContract]
    public class FortZonePacket
    {
        [ProtoMember(1)] public int X1;
        [ProtoMember(2)] public int Y1;
        [ProtoMember(3)] public int Z1;
        [ProtoMember(4)] public int X2;
        [ProtoMember(5)] public int Y2;
        [ProtoMember(6)] public int Z2;
    }
    /// <summary>
    /// Start registers the classes and the channel on both sides, and the server and client starts
    /// then attach the handlers, so the message types must stay registered in Start before either
    /// side uses the channel.
    /// </summary>
    public class FortSystem : ModSystem
    {
        public const string Key = "lhfort";          // ModData чанка
        public const string Channel = "lhfort";
        public const string Attr = "lhfortified";
        public const string HpAttr = "lhfortifyhp";
        public const float DefaultHp = 50f;

        ICoreAPI api;
        ICoreServerAPI sapi;
        IServerNetworkChannel serverChannel;

        /// <summary>
        /// The channel registers FortChunkMsg first and FortZonePacket second; both sides run this
        /// same code, so the order matches on server and client.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            this.api = api;
            api.RegisterBlockBehaviorClass("LHInsignia.Fort", typeof(BlockBehaviorLHFort));
            api.RegisterItemClass("LHInsignia.FortifyBlueprint", typeof(ItemFortifyBlueprint));
            api.RegisterItemClass("LHInsignia.FortifyResult", typeof(ItemFortifyResult));
            api.Network.RegisterChannel(Channel).RegisterMessageType<FortChunkMsg>().RegisterMessageType<FortZonePacket>();
        }

        // Навешиваем поведение всем блокам, кроме жидкостей и лавы, в одном проходе
        public override void AssetsFinalize(ICoreAPI api)
        {
            int n = 0;
            foreach (Block b in api.World.Blocks) {
                // Id 0 is skipped along with liquids and lava, and the HasBehavior check keeps a
                // block from getting a second copy if this runs again.
                if (b?.Code == null || b.Id == 0 || b.BlockMaterial == EnumBlockMaterial.Liquid || b.BlockMaterial == EnumBlockMaterial.Lava || b.HasBehavior<BlockBehaviorLHFort>()) continue;
                BlockBehaviorLHFort bh = new BlockBehaviorLHFort(b);
                b.BlockBehaviors = (b.BlockBehaviors ?? Array.Empty<BlockBehavior>()).Append(bh);
                b.CollectibleBehaviors = (b.CollectibleBehaviors ?? Array.Empty<CollectibleBehavior>()).Append(bh); // иначе GetHeldItemInfo не вызывают
                n++;
            }
            api.Logger.Notification("[braveria] оборонительные блоки: поведение у {0} блоков", n);
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            serverChannel = api.Network.GetChannel(Channel);
            serverChannel.SetMessageHandler<FortZonePacket>((sp, p) => FortZone.OnPacket(this, sp, p));
            api.Event.DidPlaceBlock += OnPlaced;            // поставили укреплённый стак - помечаем блок
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            // Writing the received bytes as client chunk mod data lets the shared Get and Load
            // code answer HP queries on the client; the new array also invalidates the cache entry
            // keyed on the old one.
            api.Network.GetChannel(Channel).SetMessageHandler<FortChunkMsg>(m => {
                api.World.BlockAccessor.GetChunk(m.X, m.Y, m.Z)?.SetModdata(Key, m.Data);
            });
        }

        // --- хранение ---
        static int Idx(BlockPos p) { int s = GlobalConstants.ChunkSize; return ((p.Y % s) * s + p.Z % s) * s + p.X % s; }

        /// <summary>
        /// Weak keys let an unloaded chunk's cache entry be collected with the chunk. Src is
        /// compared by reference, so any new array written to the chunk forces a fresh parse.
        /// </summary>
        readonly ConditionalWeakTable<IWorldChunk, MarkCache> cache = new ConditionalWeakTable<IWorldChunk, MarkCache>();
        sealed class MarkCache { public byte[] Src; public Dictionary<int, FortMark> Marks; }
        /// <summary>
        /// Returns the cached dictionary itself, not a copy. Callers mutate it in place and then
        /// Save it, and a later Load with unchanged bytes returns the same mutated instance. A
        /// missing chunk yields a throwaway empty dictionary and a null chunk, which Save ignores.
        /// Unreadable data is logged and treated as empty.
        /// </summary>
        Dictionary<int, FortMark> Load(IWorldAccessor world, BlockPos pos, out IWorldChunk chunk)
        {
            chunk = world.BlockAccessor.GetChunkAtBlockPos(pos);
            if (chunk == null) return new Dictionary<int, FortMark>();
            byte[] data = chunk.GetModdata(Key);
            if (cache.TryGetValue(chunk, out MarkCache c) && c.Src == data) return c.Marks;
            Dictionary<int, FortMark> d;
            if (data == null || data.Length == 0) d = new Dictionary<int, FortMark>();
            else try { d = SerializerUtil.Deserialize<Dictionary<int, FortMark>>(data) ?? new Dictionary<int, FortMark>(); }
                 catch (Exception ex) { world.Logger.Warning("[braveria] оборонительные блоки: не читаются данные чанка у {0}: {1}", pos, ex.Message); d = new Dictionary<int, FortMark>(); }
            cache.AddOrUpdate(chunk, new MarkCache { Src = data, Marks = d });
            return d;
        }
        /// <summary>
        /// A cheap test that reads the raw bytes without parsing; an empty array counts as no
        /// marks, which is what Save writes once the last mark is removed.
        /// </summary>
        static bool HasAny(IWorldAccessor world, BlockPos pos)
        {
            byte[] d = world.BlockAccessor.GetChunkAtBlockPos(pos)?.GetModdata(Key);
            return d != null && d.Length != 0;
        }
        void Save(BlockPos pos, IWorldChunk chunk, Dictionary<int, FortMark> marks)
        {
            if (chunk == null) return;
            byte[] data = marks.Count == 0 ? Array.Empty<byte>() : SerializerUtil.Serialize(marks);
            chunk.SetModdata(Key, data);
            chunk.MarkModified();
            // The cache holds the dictionary that was just serialized, so the next Load skips
            // deserializing it.
            cache.AddOrUpdate(chunk, new MarkCache { Src = data, Marks = marks });  // свое же значение: следующий Load не парсит
            if (serverChannel == null || sapi == null) return;
            var list = new List<IServerPlayer>();
            // Integer division turns the position into the chunk coordinates that the client
            // handler passes to GetChunk.
            int cs = GlobalConstants.ChunkSize, cx = pos.X / cs, cy = pos.Y / cs, cz = pos.Z / cs;
            foreach (IPlayer up in sapi.World.AllOnlinePlayers) {
                if (up is not IServerPlayer p || p.ConnectionState != EnumClientState.Playing) continue;
                bool has;
                // If the chunk-presence query throws, the player is sent the data anyway rather
                // than left out of date.
                try { has = sapi.WorldManager.HasChunk(cx, cy, cz, p); } catch { has = true; }
                if (has) list.Add(p);
            }
            if (list.Count > 0) serverChannel.SendPacket(new FortChunkMsg { X = cx, Y = cy, Z = cz, Data = data }, list.ToArray());
        }

        // --- API ---
        // NULL - на блоке нет укрепления; не-null - данные укрепления
        public FortMark Get(IWorldAccessor world, BlockPos pos)
        {
            // Checking HasAny first means cells in chunks with no marks never trigger a parse.
            if (!HasAny(world, pos)) return null;
            IWorldChunk ch;
            if (!Load(world, pos, out ch).TryGetValue(Idx(pos), out FortMark m)) return null;
            // A stale mark whose block id differs from the current block reads as unfortified but
            // stays stored here; Impact is what deletes such entries.
            if (world.BlockAccessor.GetBlock(pos)?.Id != m.BlockId) return null;   // блок в этой клетке другой
            return m;
        }
        /// <summary>
        /// Every block gets DefaultHp; the block argument is not consulted.
        /// </summary>
        public static float MaxHpFor(Block b) => DefaultHp;
        public static float HpOf(ItemStack stack)
        {
            // A missing or non-positive stored value falls back to DefaultHp, so a flagged stack
            // with no HP attribute still places at 50.
            int v = stack?.Attributes?.GetInt(HpAttr) ?? 0;
            return v > 0 ? v : DefaultHp;
        }
        public void Mark(IWorldAccessor world, BlockPos pos) => Mark(world, pos, 0f);
        /// <summary>
        /// Overwrites any existing mark in the cell and resets it to full health; an hp of 0 or
        /// below falls back to MaxHpFor.
        /// </summary>
        public void Mark(IWorldAccessor world, BlockPos pos, float hp)
        {
            Block b = world.BlockAccessor.GetBlock(pos);
            if (b == null || b.Id == 0) return;
            var marks = Load(world, pos, out IWorldChunk ch);
            float max = hp > 0 ? hp : MaxHpFor(b);
            marks[Idx(pos)] = new FortMark { BlockId = b.Id, Hp = max, MaxHp = max };
            Save(pos, ch, marks);
        }
        // Одним проходом на набор блоков - один Save на чанк, а не на каждый блок
        public int MarkMany(IWorldAccessor world, IEnumerable<BlockPos> list, float hp)
        {
            // Maps each touched chunk to one position inside it, since Save needs a position to
            // work out which chunk coordinates to send.
            var dirtyChunks = new Dictionary<IWorldChunk, BlockPos>();
            int n = 0;
            foreach (BlockPos p in list) {
                Block b = world.BlockAccessor.GetBlock(p);
                if (b == null || b.Id == 0) continue;
                var marks = Load(world, p, out IWorldChunk ch);
                if (ch == null) continue;
                float max = hp > 0 ? hp : MaxHpFor(b);
                marks[Idx(p)] = new FortMark { BlockId = b.Id, Hp = max, MaxHp = max };
                dirtyChunks[ch] = p;
                n++;
            }
            // Re-Load returns the same cached dictionary that the loop mutated, because those
            // chunks' bytes have not changed yet, so each chunk is serialized and sent once.
            foreach (var kv in dirtyChunks) Save(kv.Value, kv.Key, Load(world, kv.Value, out _));
            return n;
        }
        public void Unmark(IWorldAccessor world, BlockPos pos)
        {
            if (!HasAny(world, pos)) return;
            var marks = Load(world, pos, out IWorldChunk ch);
            // Saves only when something was actually removed, so breaking an unmarked block sends
            // no packet.
            if (marks.Remove(Idx(pos))) Save(pos, ch, marks);
        }

        /// <summary>
        /// Lowercase first code parts. HashSet string matching here is case-sensitive.
        /// </summary>
        public static readonly HashSet<string> Families = new HashSet<string> { "rock", "cobblestone", "cobblestoneslab", "cobblestonestairs", "drystone",
            "stonebricks", "stonebrickslab", "stonebrickstairs", "agedstonebricks", "rockpolished", "polishedrockslab",
            "claybricks", "brickslabs", "brickstairs", "mudbrick", "plaster", "daub", "cob",
            "planks", "plankslab", "plankstairs", "debarkedlog", "log", "supportbeam", "palisadewall" };

        /// <summary>
        /// Measures to the centre of the block, hence the 0.5 offsets. A point at a block's corner
        /// is about 0.87 from that block's centre.
        /// </summary>
        public static double DistTo(Vec3d at, BlockPos p)
        {
            double dx = p.X + 0.5 - at.X, dy = p.Y + 0.5 - at.Y, dz = p.Z + 0.5 - at.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Scans a cube of half-width ceil(radius)+1 around the impact point and damages every
        /// marked cell whose centre lies within radius+0.5. Damage falls linearly to half at that
        /// edge: with damage 20 and radius 2.5, a cell at distance 0 takes 20 and a cell at
        /// distance 3 takes 10. Changes are saved once per chunk after the scan.
        /// </summary>
        public void Impact(IWorldAccessor world, Vec3d at, float damage, float radius, Vintagestory.API.Common.Entities.Entity byEntity)
        {
            if (sapi == null || damage <= 0 || radius <= 0) return;
            int r = (int)Math.Ceiling(radius) + 1;
            BlockPos c0 = new BlockPos((int)Math.Floor(at.X), (int)Math.Floor(at.Y), (int)Math.Floor(at.Z), 0);
            // One reused position for the scan. Cells that go into the dirty map or BreakBlock get
            // their own Copy, because cur keeps changing.
            BlockPos cur = new BlockPos(0);
            var dirty = new Dictionary<IWorldChunk, (BlockPos, Dictionary<int, FortMark>)>();   // один Save на чанк после прохода
            for (int dx = -r; dx <= r; dx++) for (int dy = -r; dy <= r; dy++) for (int dz = -r; dz <= r; dz++) {
                cur.Set(c0.X + dx, c0.Y + dy, c0.Z + dz);
                double dist = DistTo(at, cur);
                if (dist > radius + 0.5 || !HasAny(world, cur)) continue;
                var marks = Load(world, cur, out IWorldChunk ch);
                int i = Idx(cur);
                if (!marks.TryGetValue(i, out FortMark fm)) continue;
                Block b = world.BlockAccessor.GetBlock(cur);
                BlockPos cp = cur.Copy();
                // A mark whose block changed is removed here, so stale entries are cleaned up when
                // a shot lands nearby.
                if (b?.Id != fm.BlockId) { marks.Remove(i); dirty[ch] = (cp, marks); continue; }
                float dmg = damage * (float)(1.0 - 0.5 * dist / (radius + 0.5));
                fm.Hp -= dmg;
                dirty[ch] = (cp, marks);
                if (fm.Hp <= 0) {
                    marks.Remove(i);
                    // The mark is removed before BreakBlock, so the Unmark that the behavior's
                    // break hooks then run finds nothing to delete and saves nothing.
                    world.BlockAccessor.BreakBlock(cp, null, 0.5f);
                    world.Logger.Audit("[braveria] онагр ({0}) разрушил оборонительный блок {1} у {2}", byEntity?.GetName() ?? "?", b.Code, cp);
                } else {
                    world.SpawnCubeParticles(cp, cp.ToVec3d().Add(0.5, 0.5, 0.5), 0.7f, 12, 0.8f);
                    world.BlockAccessor.MarkBlockDirty(cp);   // перерисовка
                }
            }
            // A chunk whose last mark was destroyed saves an empty array, after which HasAny
            // reports it as having none.
            foreach (var kv in dirty) Save(kv.Value.Item1, kv.Key, Load(world, kv.Value.Item1, out _));
        }

        /// <summary>
        /// Runs after placement. The fortified flag and HP come from the stack that
        /// ItemFortifyResult produced.
        /// </summary>
        void OnPlaced(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack)
        {
            try {
                if (withItemStack?.Attributes == null || !withItemStack.Attributes.GetBool(Attr) || blockSel?.Position == null) return;
                Block placed = withItemStack.Block;
                if (placed == null) return;
                // Only the first code part is compared, so a variant that placed with a different
                // orientation or type still matches its family.
                string fam = placed.FirstCodePart(0);
                // поставленный блок может оказаться и в выбранной клетке, и в соседней по грани:
                // проверяем обе и помечаем первую с тем же семейством
                var cands = new List<BlockPos> { blockSel.Position };
                if (blockSel.Face != null) cands.Add(blockSel.Position.AddCopy(blockSel.Face));
                foreach (BlockPos p in cands) {
                    Block b = sapi.World.BlockAccessor.GetBlock(p);
                    if (b == null || b.Id == 0 || b.FirstCodePart(0) != fam) continue;
                    // Marks at most one cell, and the selected cell is tried before its face
                    // neighbour.
                    Mark(sapi.World, p, HpOf(withItemStack));
                    return;
                }
            } catch (Exception e) { sapi.Logger.Warning("[braveria] оборонительный блок, постановка: {0}", e.ToString()); }
        }
    }

    public class BlockBehaviorLHFort : BlockBehavior
    {
        FortSystem sys;
        public BlockBehaviorLHFort(Block block) : base(block) { }
        /// <summary>
        /// Looks up the mod system on first use and caches it per behavior instance.
        /// </summary>
        FortSystem Sys(IWorldAccessor world) => sys ?? (sys = world.Api.ModLoader.GetModSystem<FortSystem>());

        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            FortMark m = Sys(world)?.Get(world, pos);
            // HP is rounded up for display, so 0.3 remaining shows as 1, not 0.
            return m == null ? "" : Lang.Get("lhinsignia:fort-placed", (int)Math.Ceiling(m.Hp), (int)m.MaxHp) + "\n";
        }
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            if (inSlot != null && inSlot.Itemstack?.Attributes?.GetBool(FortSystem.Attr) == true)
                dsc.AppendLine(Lang.Get("lhinsignia:fort-held", (int)FortSystem.HpOf(inSlot.Itemstack)));
        }
        /// <summary>
        /// Mark removal runs on the server only, where Save also updates clients; on the client,
        /// marks change only through synced chunk data.
        /// </summary>
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref EnumHandling handling)
        { if (world.Side == EnumAppSide.Server) Sys(world)?.Unmark(world, pos); }
        public override void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, ref EnumHandling handling)
        { if (world.Side == EnumAppSide.Server) Sys(world)?.Unmark(world, pos); }
        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
        { if (world.Side == EnumAppSide.Server) Sys(world)?.Unmark(world, pos); }
    }

    public class ItemFortifyBlueprint : Item
    {
        /// <summary>
        /// Two separate highlight slots, both cleared by ClearHighlight.
        /// </summary>
        internal const int HlZone = 4731, HlBlocks = 4732;

        // ХП из варианта "hp", по умолчанию 50
        public int Hp
        {
            // Falls back to 50 when the variant is missing, unparseable or not positive.
            get { return int.TryParse(Variant?["hp"], out int v) && v > 0 ? v : 50; }
        }

        /// <summary>
        /// Empty override: the base handling for an ingredient consumed by crafting never runs for
        /// the blueprint.
        /// </summary>
        public override void OnConsumedByCrafting(ItemSlot[] allInputSlots, ItemSlot stackInSlot, IRecipeBase recipe, IRecipeIngredient fromIngredient, IPlayer byPlayer, int quantity) { }

        /// <summary>
        /// Static, so there is one pending corner for the whole client, shared by every blueprint
        /// stack, and it survives switching between them.
        /// </summary>
        static BlockPos cornerA;
        static long watchId;
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            if (blockSel == null) return;
            handling = EnumHandHandling.PreventDefaultAction;
            // The server side only blocks the default action; all corner logic runs on the client,
            // on the first event of a press.
            if (api is not ICoreClientAPI capi || !firstEvent) return;
            if (byEntity.Controls.ShiftKey) {
                // сбросил угол - убрал и подсветку
                bool had = cornerA != null;
                Clear(capi);
                if (had) LHNotice.Show(capi, "lhfortzone", Lang.Get("lhinsignia:fortzone-reset"));
                return;
            }
            BlockPos p = blockSel.Position.Copy();
            // A corner in another dimension cannot pair with this one, so the click starts over
            // with a new first corner.
            if (cornerA == null || cornerA.dimension != p.dimension) {
                cornerA = p;
                ShowCorner(capi);
                // следим за рукой: убрали чертёж из активного слота - снимаем угол и подсветку
                if (watchId == 0) watchId = capi.Event.RegisterGameTickListener(_ => Watch(capi), 300);
                LHNotice.Show(capi, "lhfortzone", Lang.Get("lhinsignia:fortzone-first"));
                return;
            }
            // The corner is copied out before Clear nulls the static, and the dialog receives both
            // positions.
            BlockPos a = cornerA;
            Clear(capi);
            GuiDialogFortZone.Open(capi, a, p);
        }

        static void ShowCorner(ICoreClientAPI capi)
        {
            // A one-block cube from the corner to its +1,+1,+1 offset, in absolute coordinates.
            // Highlight failures are swallowed.
            try { capi.World.HighlightBlocks(capi.World.Player, HlZone, new List<BlockPos> { cornerA.Copy(), cornerA.AddCopy(1, 1, 1) },
                new List<int> { ColorUtil.ColorFromRgba(214, 170, 90, 70) }, EnumHighlightBlocksMode.Absolute, EnumHighlightShape.Cube); } catch (Exception) { }
        }
        // угол есть и чертёж в руке - ничего не делаем, иначе сброс
        static void Watch(ICoreClientAPI capi)
        {
            // Polled every 300 ms. Once the blueprint leaves the active hotbar slot, or the corner
            // is already gone, this clears everything, including its own listener.
            if (cornerA != null && capi.World.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible is ItemFortifyBlueprint) return;
            Clear(capi);
        }
        internal static void Clear(ICoreClientAPI capi)
        {
            cornerA = null;
            if (watchId != 0) { capi.Event.UnregisterGameTickListener(watchId); watchId = 0; }
            ClearHighlight(capi);
        }

        internal static void ClearHighlight(ICoreClientAPI capi)
        {
            try {
                capi.World.HighlightBlocks(capi.World.Player, HlZone, new List<BlockPos>(), new List<int>());
                capi.World.HighlightBlocks(capi.World.Player, HlBlocks, new List<BlockPos>(), new List<int>());
            } catch (Exception) { }
        }
        public override void OnUnloaded(ICoreAPI api)
        {
            // Resets the statics so a new session starts with no corner; the id is zeroed without
            // calling UnregisterGameTickListener.
            if (api is ICoreClientAPI) { cornerA = null; watchId = 0; }
            base.OnUnloaded(api);
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            return new[] {
                new WorldInteraction { ActionLangCode = "lhinsignia:fortzone-help", MouseButton = EnumMouseButton.Right },
                new WorldInteraction { ActionLangCode = "lhinsignia:fortzone-help-reset", MouseButton = EnumMouseButton.Right, HotKeyCode = "shift" },
            };
        }
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            dsc.AppendLine(Lang.Get("lhinsignia:fortzone-info"));
        }
    }

    // Результат крафта: копия блока из рецепта с флагом укрепления и ХП из чертежа
    public class ItemFortifyResult : Item
    {
        public override void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe)
        {
            try {
                ItemStack block = null;
                // If no blueprint is among the inputs, the result gets 50 HP.
                int hp = 50;
                foreach (ItemSlot s in allInputslots) {
                    ItemStack st = s?.Itemstack; if (st == null) continue;
                    // A later blueprint overwrites hp, while only the first block stack found is
                    // used.
                    if (st.Collectible is ItemFortifyBlueprint bp) hp = bp.Hp;
                    else if (block == null && st.Class == EnumItemClass.Block && st.Block != null && st.Block.Id != 0) block = st;
                }
                if (block == null) return;
                // The clone keeps the block's own attributes and adds the fortification flag and
                // HP, which OnPlaced and HpOf read back; the stack size is forced to 1 whatever
                // the input count.
                var result = block.Clone();
                result.StackSize = 1;
                result.Attributes.SetBool(FortSystem.Attr, true);
                result.Attributes.SetInt(FortSystem.HpAttr, hp);
                outputSlot.Itemstack = result;
            } catch (Exception e) { api?.Logger?.Warning("[braveria] чертёж укреплений: {0}", e.Message); }
        }
    }
}
