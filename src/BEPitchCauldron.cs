/*
 * Runs a pitch cauldron's lifecycle: the game logic runs on the server, and the client only shows
 * effects. Interact adds resin or firewood, or tips a hot cauldron. The 500 ms server tick burns
 * fuel, moves heat and switches the block variant between empty, filled, hot and tipped, then
 * applies the pour's burn pulses and the puddle. Area works out where the pitch lands and records
 * Impact, which the pulses and the puddle both use. Every counter and Impact goes through the tree
 * attributes, so a reload resumes a pour or puddle where it stopped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LHCore;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BraveRia
{
    // A pitch cauldron waits empty. Resin carried in is warmed by the fire under it, and once
    // enough of it is fully heated it turns hot. Only a player tips it.
    public class BEPitchCauldron : BlockEntity
    {
        /// <summary>
        /// Each Burn pulse deals 6 fire damage and sets a walk-speed modifier of -0.55, which is
        /// removed 8 seconds later.
        /// </summary>
        public const float DamagePerPulse = 6f, SlowFor = 8f, Slow = -0.55f;
        /// <summary>
        /// A pour runs four pulses, one per server tick, so about two seconds of burning.
        /// </summary>
        public const int Pulses = 4;
        /// <summary>
        /// Watched-attribute counter on a hit player; the client overlay flashes whenever it grows.
        /// </summary>
        public const string EyesKey = "braveriaPitchEyes";

        /// <summary>
        /// Fuel counts firewood pieces waiting to burn, each worth 120 seconds; Resin is the units
        /// held, capped by BlockPitchCauldron.Cap.
        /// </summary>
        public int Fuel, Resin;
        /// <summary>
        /// heat runs from 0 to 1; burnLeft is the seconds left on the piece now burning.
        /// </summary>
        float burnLeft, heat;
        /// <summary>
        /// Seconds left in the tipped state and in the burning puddle; OnTick counts both down.
        /// </summary>
        float tippedLeft, puddleLeft;
        int pulses;
        /// <summary>
        /// Captured at tipping, so every pulse of a pour uses the same mode even if the
        /// surroundings change mid-pour.
        /// </summary>
        BlockPitchCauldron.Pour pourWhere;
        /// <summary>
        /// Block where the pitch lands, set by Area; while it is null no puddle damage is done.
        /// </summary>
        public BlockPos Impact;
        public const float PuddleTime = 6f;
        PitchFx fx;

        public BlockPitchCauldron.Pour PourWhere { get { return pourWhere; } }

        BlockPitchCauldron B { get { return Block as BlockPitchCauldron; } }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // The client never runs the logic and instead drives PitchFx every 50 ms for visuals.
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnTick, 500);
            else
            {
                fx = new PitchFx((Vintagestory.API.Client.ICoreClientAPI)api, this);
                RegisterGameTickListener(fx.Tick, 50);
            }
        }
        /// <summary>
        /// PitchFx exists only on the client, hence the null check on both removal paths.
        /// </summary>
        public override void OnBlockRemoved() { fx?.Dispose(); base.OnBlockRemoved(); }
        public override void OnBlockUnloaded() { fx?.Dispose(); base.OnBlockUnloaded(); }

        /// <summary>
        /// When neither state nor light changes, only the entity data is resent; otherwise the
        /// block is swapped for the variant that With returns for the new pair, and redrawn.
        /// </summary>
        void Set(string state, bool lit)
        {
            var b = B;
            if (b == null) return;
            if (b.State == state && b.Lit == lit) { MarkDirty(false); return; }
            Api.World.BlockAccessor.ExchangeBlock(b.With(Api.World, state, lit).Id, Pos);
            MarkDirty(true);
        }

        void Tell(IPlayer p, string text)
        {
            var sp = p as IServerPlayer;
            if (sp != null) sp.SendIngameError("braveria-pitch", text);
        }

        void Sound(string path, float range = 16)
        {
            Api.World.PlaySoundAt(new AssetLocation("game", path), Pos.X + 0.5, Pos.Y + 0.6, Pos.Z + 0.5, null, true, range);
        }

        /// <summary>
        /// Needs fuel and an unlit cauldron; one piece is taken at once, giving 120 seconds before
        /// OnTick takes the next.
        /// </summary>
        public void Ignite()
        {
            var b = B;
            if (b == null || b.Lit || Fuel <= 0) return;
            Fuel--;
            burnLeft = BlockPitchCauldron.BurnPerLog;
            Set(b.State, true);
            Sound("sounds/torch-ignite");
        }

        /// <summary>
        /// The held item decides: resin fills, firewood fuels, and an empty hand tips a hot
        /// cauldron or reports why a filled one can't be tipped. An empty hand on an empty or
        /// tipped cauldron does nothing.
        /// </summary>
        public void Interact(IPlayer p)
        {
            var b = B;
            if (b == null) return;
            var slot = p.InventoryManager?.ActiveHotbarSlot;
            var held = slot?.Itemstack;
            string path = held?.Collectible?.Code?.Path;

            if (path == "resin")
            {
                if (b.State == BlockPitchCauldron.Hot) return;
                int room = BlockPitchCauldron.Cap - Resin;
                if (room <= 0) { Tell(p, Lang.Get("braveria:pitch-full")); return; }
                // Takes as much of the stack as fits: with 5 units of room and a stack of 12, 5
                // are taken and 7 stay in hand.
                int take = Math.Min(room, held.StackSize);
                slot.TakeOut(take);
                slot.MarkDirty();
                Resin += take;
                // Only the first resin into an empty cauldron resets heat and switches it to
                // filled; later additions keep the heat built so far.
                if (b.State == BlockPitchCauldron.Empty) { heat = 0; Set(BlockPitchCauldron.Filled, b.Lit); }
                else MarkDirty(true);
                Sound("sounds/effect/squish1", 12);
                return;
            }
            if (path != null && path.StartsWith("firewood"))
            {
                if (Fuel >= BlockPitchCauldron.FuelMax) { Tell(p, Lang.Get("braveria:pitch-fuelfull")); return; }
                slot.TakeOut(1);
                slot.MarkDirty();
                Fuel += 1;
                MarkDirty(true);
                Sound("sounds/block/planks", 12);
                return;
            }
            // Any other held item stops here, so tipping and the status message need an empty
            // hand.
            if (held != null) return;

            if (b.State == BlockPitchCauldron.Hot) { PourNow(); return; }
            if (b.State == BlockPitchCauldron.Filled)
                Tell(p, Resin < BlockPitchCauldron.MinToMix
                    ? Lang.Get("braveria:pitch-few", Resin, BlockPitchCauldron.MinToMix)
                    : Lang.Get("braveria:pitch-cold", (int)(heat * 100)));
        }

        void PourNow()
        {
            var b = B;
            pourWhere = BlockPitchCauldron.Where(Api.World.BlockAccessor, Pos, b.Side);
            BlockPos lo, hi;
            Vec3d from, to;
            // Area is called here for its setting of Impact; Burn recomputes the band on every
            // pulse.
            Area(out lo, out hi, out from, out to);
            Resin = Math.Max(0, Resin - BlockPitchCauldron.MinToMix);
            // Heat survives only if another full load of 16 remains: with Resin 40 the pour leaves
            // 24 and keeps its heat, with 20 it leaves 4 and heat falls to 0.
            heat = Resin >= BlockPitchCauldron.MinToMix ? heat : 0;
            Set("tipped", b.Lit);
            tippedLeft = 3f;
            pulses = Pulses;
            Sound("sounds/pourmetal", 24);
        }

        void OnTick(float dt)
        {
            var b = B;
            if (b == null) return;

            if (b.Lit)
            {
                burnLeft -= dt;
                if (burnLeft <= 0)
                {
                    // Leftover time carries over, so a burnLeft of -0.3 becomes 119.7. With no
                    // fuel the light goes out, and b is fetched again because the block was
                    // swapped.
                    if (Fuel > 0) { Fuel--; burnLeft += BlockPitchCauldron.BurnPerLog; MarkDirty(); }
                    else { Set(b.State, false); b = B; }
                }
            }

            if (b.State == BlockPitchCauldron.Filled || b.State == BlockPitchCauldron.Hot)
            {
                // 16 units is the minimum load; below it a lit fire holds heat steady rather than
                // raising it.
                bool enough = Resin >= BlockPitchCauldron.MinToMix;
                // While lit, heat climbs from 0 to 1 in 45 seconds; while unlit, a full load cools
                // from 1 to 0 over 150 seconds.
                if (b.Lit && enough) heat = Math.Min(1f, heat + dt / BlockPitchCauldron.HeatTime);
                else if (!b.Lit) heat = Math.Max(0f, heat - dt / BlockPitchCauldron.CoolTime);
                // The cauldron turns hot at full heat and goes back to filled only below 0.85 or
                // under 16 resin. A cauldron whose fire goes out therefore stays hot for about
                // 22.5 seconds (0.15 × 150).
                if (b.State == BlockPitchCauldron.Filled && enough && heat >= 1f)
                {
                    Set(BlockPitchCauldron.Hot, b.Lit);
                    Sound("sounds/sizzle", 12);
                }
                else if (b.State == BlockPitchCauldron.Hot && (heat < 0.85f || !enough))
                    Set(BlockPitchCauldron.Filled, b.Lit);

                // About one tick in ten resends the data, so the client's heat readout follows
                // along without a packet every tick.
                if (B?.State != BlockPitchCauldron.Hot && Api.World.Rand.NextDouble() < 0.1)
                    MarkDirty();
            }

            if (b.State == "tipped")
            {
                // The decrement comes before Burn, so Burn sees pulses equal to Pulses - 1 only on
                // the first pulse.
                if (pulses > 0) { pulses--; Burn(); }
                tippedLeft -= dt;
                if (tippedLeft <= 0)
                {
                    // After 3 seconds tipped, the puddle starts and the cauldron returns to filled
                    // or empty, depending on what the pour left.
                    puddleLeft = PuddleTime;
                    Set(Resin > 0 ? BlockPitchCauldron.Filled : BlockPitchCauldron.Empty, B.Lit);
                }
            }

            // The puddle hits living agents in the one-block cube at Impact for 1 damage each
            // tick, about 2 per second, for 6 seconds.
            if (puddleLeft > 0 && Impact != null)
            {
                puddleLeft -= dt;
                var src = new DamageSource { Source = EnumDamageSource.Block, Type = EnumDamageType.Fire, SourceBlock = Block, SourcePos = Impact.ToVec3d() };
                foreach (var e in Api.World.GetEntitiesInsideCuboid(Impact, Impact.AddCopy(1, 1, 1), (Entity e) => e is EntityAgent && e.Alive))
                {
                    e.ReceiveDamage(src, 1f);
                    e.Ignite();
                }
            }
        }

        // The band the poured pitch lands in.
        void Area(out BlockPos lo, out BlockPos hi, out Vec3d from, out Vec3d to)
        {
            var dir = B.Side;
            var acc = Api.World.BlockAccessor;

            // Floor mode: a band in front of the cauldron, two deep along the facing and three
            // wide across it, reaching two blocks above the base. For a side along +X with cw
            // along +Z, X spans c.X to c.X+2 and Z spans c.Z-1 to c.Z+2.
            if (pourWhere == BlockPitchCauldron.Pour.Floor)
            {
                BlockPos c = Pos.AddCopy(dir);
                var cw = dir.GetCW();
                lo = new BlockPos(Math.Min(c.X - cw.Normali.X, c.X + cw.Normali.X + dir.Normali.X),
                                  Pos.Y,
                                  Math.Min(c.Z - cw.Normali.Z, c.Z + cw.Normali.Z + dir.Normali.Z));
                hi = new BlockPos(Math.Max(c.X - cw.Normali.X, c.X + cw.Normali.X + dir.Normali.X) + 1,
                                  Pos.Y + 2,
                                  Math.Max(c.Z - cw.Normali.Z, c.Z + cw.Normali.Z + dir.Normali.Z) + 1);
                from = new Vec3d(lo.X, Pos.Y, lo.Z);
                to = new Vec3d(hi.X, Pos.Y + 0.1, hi.Z);
                Impact = new BlockPos(c.X, Pos.Y, c.Z);
                return;
            }

            // Down mode: the column from the floor that Bottom finds below, up to the cauldron's
            // base, with Impact on that floor.
            if (pourWhere == BlockPitchCauldron.Pour.Down)
            {
                int bottom = BlockPitchCauldron.Bottom(acc, Pos.X, Pos.Y - 1, Pos.Z);
                lo = new BlockPos(Pos.X, bottom, Pos.Z);
                hi = new BlockPos(Pos.X + 1, Pos.Y, Pos.Z + 1);
                from = new Vec3d(Pos.X + 0.35, Pos.Y, Pos.Z + 0.35);
                to = new Vec3d(Pos.X + 0.65, Pos.Y + 0.1, Pos.Z + 0.65);
                Impact = new BlockPos(Pos.X, bottom, Pos.Z);
                return;
            }

            // The other modes follow the stream from the spout at the mode's velocity. The band
            // runs from the block in front to the landing block, and from the landing surface up
            // to one block above the cauldron.
            Vec3d start = BlockPitchCauldron.SpoutWorld(Pos, dir);
            Vec3d cv = BlockPitchCauldron.PourVelocity(pourWhere, dir);
            var front = Pos.AddCopy(dir);
            int surface = BlockPitchCauldron.Bottom(acc, front.X, Pos.Y, front.Z);

            // The landing point depends on the surface height, which in turn depends on the
            // landing column, so the two are refined against each other twice.
            for (int i = 0; i < 2; i++)
            {
                Vec3d land = BlockPitchCauldron.Landing(start, cv, surface);
                surface = BlockPitchCauldron.Bottom(acc, (int)Math.Floor(land.X), Pos.Y, (int)Math.Floor(land.Z));
            }

            Vec3d landing = BlockPitchCauldron.Landing(start, cv, surface);
            int lx = (int)Math.Floor(landing.X), lz = (int)Math.Floor(landing.Z);

            lo = new BlockPos(Math.Min(front.X, lx), surface, Math.Min(front.Z, lz));
            hi = new BlockPos(Math.Max(front.X, lx) + 1, Pos.Y + 1, Math.Max(front.Z, lz) + 1);

            // from/to are the band the poured stream lands in, not the one of cubes burnt at a time.
            from = new Vec3d(landing.X - 0.2, surface, landing.Z - 0.2);
            to = new Vec3d(landing.X + 0.2, surface + 0.1, landing.Z + 0.2);
            Impact = new BlockPos(lx, surface, lz);
        }

        void Burn()
        {
            BlockPos lo, hi;
            Vec3d from, to;
            Area(out lo, out hi, out from, out to);
            // Damage is credited to the cauldron's position, while the puddle's is credited to
            // Impact.
            var src = new DamageSource { Source = EnumDamageSource.Block, Type = EnumDamageType.Fire, SourceBlock = Block, SourcePos = Pos.ToVec3d() };

            var hit = Api.World.GetEntitiesInsideCuboid(lo, hi, (Entity e) => e is EntityAgent && e.Alive);
            foreach (var e in hit)
            {
                e.ReceiveDamage(src, DamagePerPulse);
                e.Ignite();
                // The modifier sits under one key, so repeated pulses overwrite it rather than
                // stack. For an entity hit on consecutive pulses, the first scheduled removal
                // clears it about 8 seconds after its first hit.
                e.Stats.Set("walkspeed", "braveriapitch", Slow, false);
                long eid = e.EntityId;
                // The entity may be unloaded by the time the callback runs, so it is looked up again by id.
                Api.Event.RegisterCallback(_ => Api.World.GetEntityById(eid)?.Stats.Remove("walkspeed", "braveriapitch"), (int)(SlowFor * 1000));
                // A player is counted once per pour, on its first pulse, so the splatter flashes
                // once per pour.
                if (e is EntityPlayer && pulses == Pulses - 1)
                {
                    e.WatchedAttributes.SetInt(EyesKey, e.WatchedAttributes.GetInt(EyesKey, 0) + 1);
                    e.WatchedAttributes.MarkPathDirty(EyesKey);
                }
            }
            // One sizzle per pulse that hits anything, placed at the band's low corner.
            if (hit.Length > 0)
                Api.World.PlaySoundAt(new AssetLocation("game", "sounds/sizzle"),
                    lo.X + 0.5, lo.Y + 0.5, lo.Z + 0.5, null, true, 24);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            var b = B;
            if (b == null) return;
            string k = BlockPitchCauldron.L;
            if (b.State == BlockPitchCauldron.Filled)
                dsc.AppendLine(Lang.Get(k + "state-filled", Resin, BlockPitchCauldron.MinToMix));
            else if (b.State == BlockPitchCauldron.Hot)
                dsc.AppendLine(Lang.Get(k + "state-hot", Resin));
            else
                dsc.AppendLine(Lang.Get(k + "state-" + b.State));
            if (b.State == BlockPitchCauldron.Filled)
                dsc.AppendLine(Resin >= BlockPitchCauldron.MinToMix
                    ? Lang.Get(k + "heat", (int)(heat * 100))
                    : Lang.Get(k + "heat-need", BlockPitchCauldron.MinToMix));
            // Shows the spare pieces and the whole seconds left on the current one.
            dsc.AppendLine(Fuel > 0 || b.Lit
                ? Lang.Get(k + "fuel", Fuel, (int)Math.Max(0, burnLeft))
                : Lang.Get(k + "nofuel"));
            // The pour mode is recomputed from the current surroundings, so this shows where a
            // pour would go now, not the pourWhere of the last pour.
            var cur = BlockPitchCauldron.Where(Api.World.BlockAccessor, Pos, b.Side);
            dsc.AppendLine(Lang.Get(k + (cur == BlockPitchCauldron.Pour.Down ? "where-down" : cur == BlockPitchCauldron.Pour.Front ? "where-front" : "where-floor")));
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("fuel", Fuel);
            tree.SetInt("resin", Resin);
            tree.SetFloat("burn", burnLeft);
            tree.SetFloat("heat", heat);
            tree.SetFloat("tip", tippedLeft);
            tree.SetInt("pulses", pulses);
            tree.SetInt("where", (int)pourWhere);
            tree.SetFloat("puddle", puddleLeft);
            // Impact is written only when set, and FromTreeAttributes reads a missing "iy" as a
            // null Impact.
            if (Impact != null)
            {
                tree.SetInt("ix", Impact.X);
                tree.SetInt("iy", Impact.Y);
                tree.SetInt("iz", Impact.Z);
            }
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            Fuel = tree.GetInt("fuel");
            Resin = tree.GetInt("resin");
            burnLeft = tree.GetFloat("burn");
            heat = tree.GetFloat("heat");
            tippedLeft = tree.GetFloat("tip");
            pulses = tree.GetInt("pulses");
            // The pour mode round-trips as its integer value.
            pourWhere = (BlockPitchCauldron.Pour)tree.GetInt("where");
            puddleLeft = tree.GetFloat("puddle");
            Impact = tree.HasAttribute("iy") ? new BlockPos(tree.GetInt("ix"), tree.GetInt("iy"), tree.GetInt("iz")) : null;
        }
    }
}
