/*
 * Defines a directional kettle block whose variants "side", "state" and "fire" record its facing,
 * its fill state and whether it is lit, while its contents are held in a BEPitchCauldron block
 * entity. Placement picks the side variant from where the player stands, and right-clicks go to
 * the entity's Interact on the server only. The static helpers choose a pour mode from the blocks
 * around the kettle. They also compute the spout point, launch velocity, flight time, landing spot
 * and ground height for the falling pitch. Breaking returns a normalized kettle plus its resin and
 * firewood, and IIgnitable handles lighting the kettle and lighting torches from it.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BraveRia
{
    public class BlockPitchCauldron : Block, IIgnitable
    {
        public enum Pour { Front, Down, Floor }

        public const string L = "braveria:pitch-";

        /// <summary>
        /// The spout tip is given in model coordinates and only becomes a world position through
        /// PitchFx.ToWorld, together with the block position and side.
        /// </summary>
        public static readonly Vec3d SpoutTipModel = new Vec3d(8, 1.95, 1.6);

        /// <summary>
        /// ResinMin is also the stack size shown in the resin help hint.
        /// </summary>
        public const int ResinMin = 16, ResinMax = 32, FuelMax = 4;
        public const int Cap = ResinMax, MinToMix = ResinMin;
        public const string Empty = "empty", Filled = "filled", Hot = "hot";
        public const float BurnPerLog = 120f, HeatTime = 45f, CoolTime = 150f;

        /// <summary>
        /// FlightTime uses this as the downward acceleration, taking half of it (4.5) as the t²
        /// coefficient.
        /// </summary>
        public const double Gravity = 9.0;

        WorldInteraction[] help;

        /// <summary>
        /// The side falls back to NORTH when the variant is not a facing code.
        /// </summary>
        public BlockFacing Side => BlockFacing.FromCode(Variant["side"]) ?? BlockFacing.NORTH;
        public string State => Variant["state"];
        public bool Lit => Variant["fire"] == "lit";

        /// <summary>
        /// Swaps state and fire while keeping side, and keeps this block when no such variant is
        /// registered.
        /// </summary>
        public Block With(IWorldAccessor world, string state, bool lit) =>
            world.GetBlock(CodeWithVariants(new[] { "state", "fire" }, new[] { state, lit ? "lit" : "out" })) ?? this;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // The kettle's own right-click handling is meant to run even when the player holds an
            // item.
            PlacedPriorityInteract = true;
            // Help is built on the client only, so on the server GetPlacedBlockInteractionHelp
            // returns null.
            if (api.Side != EnumAppSide.Client) return;
            var resin = api.World.GetItem(new AssetLocation("game", "resin"));
            var wood = api.World.GetItem(new AssetLocation("game", "firewood"));
            help = new[]
            {
                new WorldInteraction { ActionLangCode = L + "addresin", MouseButton = EnumMouseButton.Right, Itemstacks = resin == null ? null : new[] { new ItemStack(resin, ResinMin) } },
                new WorldInteraction { ActionLangCode = L + "addfuel",  MouseButton = EnumMouseButton.Right, Itemstacks = wood == null ? null : new[] { new ItemStack(wood, 1) } },
                new WorldInteraction { ActionLangCode = L + "pour",     MouseButton = EnumMouseButton.Right },
            };
        }

        // turn the kettle's pour side away from the placing player
        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack,
            BlockSelection blockSel, ref string failureCode)
        {
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;

            // North is used when there is no player entity.
            BlockFacing toward = BlockFacing.NORTH;
            if (byPlayer?.Entity != null)
            {
                double dx = blockSel.Position.X + 0.5 - byPlayer.Entity.Pos.X;
                double dz = blockSel.Position.Z + 0.5 - byPlayer.Entity.Pos.Z;
                // The larger axis offset from the player to the block centre wins, and ties go to
                // the Z axis. With the player at X 10.2 and the block at X 12, dx is 2.3, so the
                // kettle faces EAST, pointing away from the player.
                toward = System.Math.Abs(dx) > System.Math.Abs(dz)
                    ? (dx > 0 ? BlockFacing.EAST : BlockFacing.WEST)
                    : (dz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH);
            }
            // If that side variant is missing, the current block is placed unchanged.
            var block = world.GetBlock(CodeWithVariant("side", toward.Code)) ?? this;
            return block.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // any other held item only interacts while sneaking
            var held = byPlayer?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.Path;
            // An empty hand, resin or any firewood path passes straight through. The paths are
            // compared without their domain.
            if (held != null && held != "resin" && !held.StartsWith("firewood") &&
                byPlayer.Entity?.Controls?.ShiftKey != true)
                return false;

            if (!world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use)) return false;
            var kettle = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BEPitchCauldron;
            if (kettle == null) return false;
            // The client only reports the click as handled, and the kettle's state changes on the
            // server.
            if (world.Side == EnumAppSide.Server) kettle.Interact(byPlayer);
            return true;
        }

        static bool Open(IBlockAccessor ba, BlockPos p)
        {
            var b = ba.GetBlock(p);
            // A spot counts as open when it is air, has no collision box, or has neither a solid
            // top nor a solid bottom.
            return b == null || b.Id == 0 || b.CollisionBoxes == null || b.CollisionBoxes.Length == 0 ||
                   (!b.SideSolid[BlockFacing.UP.Index] && !b.SideSolid[BlockFacing.DOWN.Index]);
        }

        // over the lip when the spout side and the block below it are open,
        // straight down when the block under the kettle is open, else onto the floor
        public static Pour Where(IBlockAccessor ba, BlockPos pos, BlockFacing side)
        {
            var outside = pos.AddCopy(side);
            // Front needs both the block beside the spout and the block under it to be open.
            if (Open(ba, outside) && Open(ba, outside.DownCopy())) return Pour.Front;
            if (Open(ba, pos.DownCopy())) return Pour.Down;
            return Pour.Floor;
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
            => help;

        // closed form: where the spout tip is, and where that arc comes down
        public static Vec3d SpoutWorld(BlockPos pos, BlockFacing side) => PitchFx.ToWorld(pos, side, SpoutTipModel);

        public static Vec3d PourVelocity(Pour where, BlockFacing side)
        {
            // Only the horizontal speed depends on the mode: Floor 1.0, Down 0.35 and Front 1.2.
            // The vertical speed is always -0.25.
            double h = where == Pour.Floor ? 1.0 : (where == Pour.Down ? 0.35 : 1.2);
            return new Vec3d(side.Normalf.X * h, -0.25, side.Normalf.Z * h);
        }

        public static double FlightTime(Vec3d origin, Vec3d v0, double y)
        {
            double drop = origin.Y - y;
            const double term = Gravity / 2.0;
            double b = -v0.Y;
            // This is the positive root of term·t² + b·t − drop = 0. For v0.Y of -0.25 and a drop
            // of 1, it gives (−0.25 + √18.0625) / 9 = 4/9 ≈ 0.444 s. When the target cannot be
            // reached, the root is clamped up to 0.05.
            return System.Math.Max(0.05, (-b + System.Math.Sqrt(System.Math.Max(0, b * b + 4 * term * drop))) / (2 * term));
        }

        public static Vec3d Landing(Vec3d origin, Vec3d v0, double y)
        {
            double t = FlightTime(origin, v0, y);
            // For Front pouring over a drop of 1, the pitch lands about 1.2 × 0.444 ≈ 0.53 blocks
            // out along the side.
            return new Vec3d(origin.X + v0.X * t, y, origin.Z + v0.Z * t);
        }

        // y of the surface directly under the column, searching down a few blocks
        public static int Bottom(IBlockAccessor ba, int x, int y0, int z)
        {
            // The scan covers y0 down to y0−23 and returns one above the first non-air block with
            // a solid top, or y0−24 if none is found.
            for (int d = 0; d < 24; d++)
            {
                var p = new BlockPos(x, y0 - d, z, 0);
                var b = ba.GetBlock(p);
                if (b != null && b.Id != 0 && b.SideSolid[BlockFacing.UP.Index]) return p.Y + 1;
            }
            return y0 - 24;
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // The kettle item always comes first in the drops.
            var drops = new List<ItemStack> { OnPickBlock(world, pos) };
            if (world.BlockAccessor.GetBlockEntity(pos) is BEPitchCauldron pot)
            {
                var resin = world.GetItem(new AssetLocation("game", "resin"));
                var wood = world.GetItem(new AssetLocation("game", "firewood"));
                // Resin is returned only in the "filled" state, and firewood is returned in any
                // state.
                if (resin != null && pot.Resin > 0 && State == Filled) drops.Add(new ItemStack(resin, pot.Resin));
                if (wood != null && pot.Fuel > 0) drops.Add(new ItemStack(wood, pot.Fuel));
            }
            return drops.ToArray();
        }

        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            // Whatever its state, the kettle is always picked up as empty, unlit and facing north.
            var back = world.GetBlock(CodeWithVariants(new[] { "state", "fire", "side" }, new[] { Empty, "out", "north" }));
            return new ItemStack(back ?? this);
        }

        // kindling only takes on an unlit kettle that has fuel in it
        EnumIgniteState IIgnitable.OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting)
        {
            if (Lit) return EnumIgniteState.NotIgnitable;
            var pot = api.World.BlockAccessor.GetBlockEntity(pos) as BEPitchCauldron;
            if (pot == null || pot.Fuel < 1) return EnumIgniteState.NotIgnitable;
            // Kindling has to be held for more than 1.5 seconds.
            return secondsIgniting > 1.5f ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
        }

        void IIgnitable.OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling)
        {
            // The default ignite handling is always suppressed, even when no block entity is
            // found.
            handling = EnumHandling.PreventDefault;
            if (api.World.BlockAccessor.GetBlockEntity(pos) is BEPitchCauldron pot) pot.Ignite();
        }

        EnumIgniteState IIgnitable.OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting)
        {
            // Only a lit kettle lights items, and only those whose path starts with "torch-",
            // after one second.
            if (!Lit || slot?.Itemstack?.Collectible?.Code?.Path?.StartsWith("torch-") != true)
                return EnumIgniteState.NotIgnitable;
            return secondsIgniting > 1f ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
        }
    }
}
