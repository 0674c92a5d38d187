// Stand-in of the engine's API (not the engine): blocks, items, stacks, slots, block entities, behaviours, selections,
// damage sources, recipes and shapes, with only the members the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>Variant values by group code; a missing group reads as null.</summary>
    public class RelaxedReadOnlyDictionary : Dictionary<string, string>
    {
        public new string this[string key] { get => key != null && TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }

    public abstract class CollectibleObject
    {
        protected ICoreAPI api;
        public int Id;
        public AssetLocation Code;
        public int MaxStackSize = 64;
        public int Durability;
        public float AttackPower = 0.5f;
        public EnumTool? Tool;
        public JsonObject Attributes;
        public RelaxedReadOnlyDictionary Variant = new RelaxedReadOnlyDictionary();
        public CollectibleBehavior[] CollectibleBehaviors = new CollectibleBehavior[0];
        public abstract EnumItemClass ItemClass { get; }

        public virtual void OnLoaded(ICoreAPI api) { this.api = api; }
        public virtual void OnUnloaded(ICoreAPI api) { }
        public virtual float GetAttackPower(ItemStack withItemStack) => AttackPower;
        public string FirstCodePart(int partsToSkip = 0)
        {
            var parts = Code?.Path.Split('-');
            return parts == null || partsToSkip >= parts.Length ? null : parts[partsToSkip];
        }
        public AssetLocation CodeWithVariant(string type, string value) => CodeWithVariants(new[] { type }, new[] { value });
        public AssetLocation CodeWithVariants(string[] types, string[] values)
        {
            var vals = Variant.Keys.ToList();
            var parts = Code.Path.Split('-');
            int baseLen = parts.Length - vals.Count;
            for (int i = 0; i < types.Length; i++)
            {
                int k = vals.IndexOf(types[i]);
                if (k >= 0) parts[baseLen + k] = values[i];
            }
            return new AssetLocation(Code.Domain, string.Join("-", parts));
        }
        public virtual string GetHeldItemName(ItemStack stack) => Lang.Get(Code.Domain + ":" + (ItemClass == EnumItemClass.Block ? "block-" : "item-") + Code.Path);
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
        {
            var st = itemslot?.Itemstack;
            if (st == null || Durability <= 0) return;
            int left = st.Attributes.GetInt("durability", Durability) - amount;
            st.Attributes.SetInt("durability", left);
            if (left <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling) { }
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => new WorldInteraction[0];
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            foreach (var bh in CollectibleBehaviors) bh.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }
        public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }
        public virtual void OnConsumedByCrafting(ItemSlot[] allInputSlots, ItemSlot stackInSlot, IRecipeBase recipe, IRecipeIngredient fromIngredient, IPlayer byPlayer, int quantity)
        {
            stackInSlot.TakeOut(quantity);
            stackInSlot.MarkDirty();
        }
    }

    public class Item : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public class Block : CollectibleObject
    {
        public override EnumItemClass ItemClass => EnumItemClass.Block;
        public string EntityClass;
        public Cuboidf[] CollisionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };
        public bool[] SideSolid = { true, true, true, true, true, true };
        public EnumBlockMaterial BlockMaterial = EnumBlockMaterial.Stone;
        public int Replaceable;
        public EnumChunkRenderPass RenderPass = EnumChunkRenderPass.Opaque;
        public bool PlacedPriorityInteract;
        public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];
        public int Color = ColorUtil.ToRgba(255, 128, 128, 128);

        public bool IsLiquid() => BlockMaterial == EnumBlockMaterial.Liquid || BlockMaterial == EnumBlockMaterial.Lava;
        public bool HasBehavior<T>() where T : BlockBehavior => BlockBehaviors.Any(b => b is T);
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public virtual int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1) => Color;

        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            var here = world.BlockAccessor.GetBlock(blockSel.Position);
            if (here != null && here.Id != 0 && here.Replaceable < 6000) { failureCode = "notreplaceable"; return false; }
            if (byPlayer != null && !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak)) { failureCode = "claimed"; return false; }
            return true;
        }
        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(Id, blockSel.Position, byItemStack);
            return true;
        }
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        /// <summary>
        /// Always one picked stack of this block in this stub, with the multiplier ignored, whereas
        /// the engine's Block builds drops from its configured drop list scaled by that multiplier.
        /// </summary>
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
            => new[] { OnPickBlock(world, pos) };
        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new ItemStack(this);
        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => new WorldInteraction[0];
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            var sb = new StringBuilder();
            world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, sb);
            foreach (var bh in BlockBehaviors) sb.Append(bh.GetPlacedBlockInfo(world, pos, forPlayer));
            return sb.ToString();
        }
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            var handling = EnumHandling.PassThrough;
            // The handling that behaviours set is ignored here, so drops and removal always
            // follow; the engine's Block skips its default work when a behaviour asks it to.
            foreach (var bh in BlockBehaviors) bh.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier, ref handling);
            if (world.Side == EnumAppSide.Server && dropQuantityMultiplier > 0)
                foreach (var st in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? new ItemStack[0])
                    if (st != null) world.SpawnItemEntity(st, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            world.BlockAccessor.SetBlock(0, pos);
        }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            var handling = EnumHandling.PassThrough;
            foreach (var bh in BlockBehaviors) bh.OnBlockRemoved(world, pos, ref handling);
        }
        public virtual void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType)
        {
            var handling = EnumHandling.PassThrough;
            // As in OnBlockBroken, behaviour handling is ignored and the block is always cleared,
            // unlike the engine's Block, which lets a behaviour prevent the default.
            foreach (var bh in BlockBehaviors) bh.OnBlockExploded(world, pos, explosionCenter, blastType, ref handling);
            world.BlockAccessor.SetBlock(0, pos);
        }
    }

    public class CollectibleBehavior
    {
        public CollectibleObject collObj;
        public CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
    }

    public class BlockBehavior : CollectibleBehavior
    {
        public Block block;
        public BlockBehavior(Block block) : base(block) { this.block = block; }
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref EnumHandling handling) { }
        public virtual void OnBlockExploded(IWorldAccessor world, BlockPos pos, BlockPos explosionCenter, EnumBlastType blastType, ref EnumHandling handling) { }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) { }
    }

    public class ItemStack
    {
        public AssetLocation Code;
        public EnumItemClass Class;
        public int StackSize;
        public CollectibleObject Collectible;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack() { }
        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible; Code = collectible.Code; Class = collectible.ItemClass; StackSize = stacksize;
        }
        public Block Block => Collectible as Block;
        public string GetName() => Collectible?.GetHeldItemName(this) ?? Code?.ToString();
        public ItemStack Clone() => new ItemStack { Code = Code, Class = Class, StackSize = StackSize, Collectible = Collectible, Attributes = Attributes.Clone() };
        public bool ResolveBlockOrItem(IWorldAccessor world)
        {
            Collectible = Class == EnumItemClass.Block ? world.GetBlock(Code) : world.GetItem(Code);
            return Collectible != null;
        }
        public void ToBytes(BinaryWriter w)
        {
            // The stack is keyed by its code string in this stub, where the engine's ItemStack
            // writes the numeric block or item id, so bytes from one cannot be read by the other.
            w.Write((int)Class); w.Write(Code.ToString()); w.Write(StackSize);
            var b = Attributes.ToBytes(); w.Write(b.Length); w.Write(b);
        }
        public static ItemStack FromBytes(BinaryReader r)
        {
            var st = new ItemStack { Class = (EnumItemClass)r.ReadInt32(), Code = new AssetLocation(r.ReadString()), StackSize = r.ReadInt32() };
            var attrs = new TreeAttribute();
            attrs.FromBytes(r.ReadBytes(r.ReadInt32()));
            st.Attributes = attrs;
            return st;
        }
        public override string ToString() => StackSize + "x " + Code;
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public virtual ItemStack TakeOut(int quantity)
        {
            if (Itemstack == null || quantity <= 0) return null;
            var part = Itemstack.Clone();
            part.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= part.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return part;
        }
        /// <summary>
        /// Empty in this stub; the engine's ItemSlot reports the change to its inventory so the
        /// slot is synced.
        /// </summary>
        public virtual void MarkDirty() { }
    }

    public class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        readonly List<long> listeners = new List<long>();

        public virtual void Initialize(ICoreAPI api) { Api = api; }
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval);
            listeners.Add(id);
            return id;
        }
        void StopListeners() { foreach (var id in listeners) Api?.Event.UnregisterGameTickListener(id); listeners.Clear(); }
        /// <summary>
        /// The redrawOnClient flag is ignored here, while the engine's BlockEntity also marks the
        /// block for redraw when it is true.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient = false) => Api?.World.BlockAccessor.MarkBlockEntityDirty(Pos);
        public virtual void OnBlockRemoved() => StopListeners();
        public virtual void OnBlockUnloaded() => StopListeners();
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            // Only the position is written in this stub; the engine's BlockEntity also stores the
            // block code.
            tree.SetInt("posx", Pos.X); tree.SetInt("posy", Pos.Y); tree.SetInt("posz", Pos.Z);
        }
        /// <summary>
        /// Empty in this stub, so Pos is not restored from the saved posx, posy and posz, as the
        /// engine's BlockEntity does.
        /// </summary>
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
        public bool DidOffset;
    }

    public class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
    }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Vec3d SourcePos;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public Block SourceBlock;
        public int DamageTier;
        public float KnockbackStrength = 1;
    }

    public interface IRecipeBase { }
    public interface IRecipeIngredient { }

    public class ShapeElement
    {
        public string Name;
        public ShapeElement[] Children;
    }

    public class Animation
    {
        public string Code;
        public string Name;
        public int QuantityFrames;
    }

    public class Shape
    {
        public ShapeElement[] Elements;
        public Animation[] Animations;
        public Dictionary<uint, Animation> AnimationsByCrc32 = new Dictionary<uint, Animation>();

        public Shape Clone() => Newtonsoft.Json.JsonConvert.DeserializeObject<Shape>(Newtonsoft.Json.JsonConvert.SerializeObject(this));
        public void RemoveElementByName(string name, StringComparison cmp = StringComparison.InvariantCultureIgnoreCase)
            => Elements = Remove(Elements, name, cmp);
        static ShapeElement[] Remove(ShapeElement[] els, string name, StringComparison cmp)
        {
            if (els == null) return null;
            var keep = new List<ShapeElement>();
            foreach (var e in els)
            {
                if (e == null || string.Equals(e.Name, name, cmp)) continue;
                e.Children = Remove(e.Children, name, cmp);
                keep.Add(e);
            }
            return keep.ToArray();
        }
    }
}
