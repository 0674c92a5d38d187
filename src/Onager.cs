/*
 * Flies a launched stone along a fixed arc on both server and client, then applies area damage on
 * the server and shows dust, debris and sparks on the client. Setup writes the launch point,
 * velocity, gravity and radius into watched attributes; Initialize reads them back on each side,
 * and OnGameTick samples OnagerBallistics.At in sub-steps until a block or entity is met. Land
 * then splits by side: the client calls OnagerImpactFx.Play, while the server runs Impact for
 * entity damage and block damage through FortSystem, then removes the stone. ItemOnagerKit spawns
 * the machine entity facing the player's view.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace BraveRia
{
    /// <summary>Выпущенный камень: летит по параболе настоящего выстрела (та же формула, что и у прицела), у земли или в цель взрывается уроном завалов.</summary>
    public class EntityOnagerStone : Entity
    {
        /// <summary>
        /// Launch state rebuilt from watched attributes in Initialize, so each side computes the
        /// same path without position updates.
        /// </summary>
        private Vec3d start;
        private Vec3d vel;
        private float g;
        /// <summary>
        /// Seconds this side has ticked the stone; the arc is evaluated at this time rather than
        /// integrated step by step.
        /// </summary>
        private double age;
        /// <summary>
        /// Set once the stone lands, so later ticks and the despawn handler don't play a second
        /// impact.
        /// </summary>
        private bool done;
        /// <summary>
        /// Scratch position handed to OnagerBallistics.Solid on every sample instead of allocating
        /// a new one.
        /// </summary>
        private readonly BlockPos bp = new BlockPos(0);

        public OnagerProps P;
        public OnagerShotStats S;
        public Entity FiredBy;
        /// <summary>Заряд, из которого при ударе сыплются осколки.</summary>
        public ItemStack Ammo;
        public long LauncherId;

        public override bool IsInteractable => false;

        /// <summary>
        /// Must run before the entity is initialized, because Initialize reads these attributes
        /// back and would otherwise start at zero. A null s falls back to OnagerShotStats.Default,
        /// but p is dereferenced for Gravity and must be set.
        /// </summary>
        public void Setup(Vec3d start, Vec3d vel, OnagerProps p, OnagerShotStats s, Entity firedBy, ItemStack ammo, long launcherId)
        {
            P = p;
            S = s ?? OnagerShotStats.Default;
            FiredBy = firedBy;
            Ammo = ammo;
            LauncherId = launcherId;
            var w = WatchedAttributes;
            w.SetDouble("lsx", start.X);
            w.SetDouble("lsy", start.Y);
            w.SetDouble("lsz", start.Z);
            w.SetDouble("lvx", vel.X);
            w.SetDouble("lvy", vel.Y);
            w.SetDouble("lvz", vel.Z);
            w.SetFloat("lg", p.Gravity);
            w.SetFloat("lrad", S.Radius);
        }

        public override void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            base.Initialize(properties, api, InChunkIndex3d);
            var w = WatchedAttributes;
            start = new Vec3d(w.GetDouble("lsx"), w.GetDouble("lsy"), w.GetDouble("lsz"));
            vel = new Vec3d(w.GetDouble("lvx"), w.GetDouble("lvy"), w.GetDouble("lvz"));
            // Without a stored value the gravity defaults to 20.
            g = w.GetFloat("lg", 20f);
            age = 0;
        }

        /// <summary>
        /// Left empty so server position packets don't pull the stone around; each side moves it
        /// along the same arc in OnGameTick.
        /// </summary>
        public override void OnReceivedServerPos(bool isTeleport) { }

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (done || !Alive) return;
            // Only the server needs P and S to deal damage; the client flies on the watched
            // attributes alone.
            if (Api.Side == EnumAppSide.Server && (P == null || S == null))
            {
                Die(EnumDespawnReason.Removed);
                return;
            }

            double t0 = age;
            age += dt;
            // Кадр дробим на мелкие шаги, чтобы быстрый камень не проскакивал сквозь блоки при низком FPS.
            int steps = Math.Max(1, (int)Math.Ceiling((age - t0) / OnagerBallistics.Dt));
            Vec3d prev = OnagerBallistics.At(start, vel, g, t0);
            for (int i = 1; i <= steps; i++)
            {
                Vec3d now = OnagerBallistics.At(start, vel, g, t0 + (age - t0) * i / steps);
                if (OnagerBallistics.Solid(World, now, bp))
                {
                    // Lands at the last sample that was not solid, so the impact point stays just
                    // outside the block.
                    Land(prev);
                    return;
                }
                // Попадание в сущность проверяет только сервер.
                if (Api.Side == EnumAppSide.Server && HitEntity(now) != null)
                {
                    // An entity hit lands at the current sample, which is already within 0.45 of
                    // the target's box.
                    Land(now);
                    return;
                }
                prev = now;
            }
            Pos.X = prev.X;
            Pos.Y = prev.Y;
            Pos.Z = prev.Z;
            // Pitch and yaw grow with age for a tumbling look, wrapped into one turn.
            Pos.Pitch = (float)(age * 9 % GameMath.TWOPI);
            Pos.Yaw = (float)(age * 6 % GameMath.TWOPI);
            // After 15 seconds of flight without a landing, the server removes the stone.
            if (age > 15 && Api.Side == EnumAppSide.Server) Die(EnumDespawnReason.Removed);
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            // On the client, if the server removes the stone before this side lands it (for
            // example after an entity hit, which only the server checks), the impact effect plays
            // where the stone currently is. The age > 0.1 check keeps a removal right after
            // spawning from showing an effect.
            var capi = Api as ICoreClientAPI;
            // Удаление сущности на клиенте до собственного удара считаем падением на месте.
            if (capi != null && !done && age > 0.1 && despawn?.Reason == EnumDespawnReason.Removed)
            {
                done = true;
                try { OnagerImpactFx.Play(capi, Pos.XYZ, OnagerBallistics.At(start, vel, g, age + 0.02).SubCopy(Pos.XYZ), WatchedAttributes.GetFloat("lrad", 2f), Ammo); }
                catch (Exception ex) { Api.Logger.Warning("[braveria] онагр, эффект удара: {0}", ex.Message); }
            }
            base.OnEntityDespawn(despawn);
        }

        /// <summary>Урон по игрокам только при включённом PvP и с правом атаки, по существам только с правом атаки существ.</summary>
        private bool CanDealDamage(Entity target)
        {
            IServerPlayer shooter = (FiredBy as EntityPlayer)?.Player as IServerPlayer;
            if (shooter == null || !(Api is ICoreServerAPI sapi)) return true;
            if (target is EntityPlayer && (!sapi.Server.Config.AllowPvP || !shooter.HasPrivilege("attackplayers"))) return false;
            if (target is EntityAgent && !shooter.HasPrivilege("attackcreatures")) return false;
            return true;
        }

        /// <summary>
        /// Uses the nearest entity within a 3-block search box, then accepts it only when its
        /// translated selection box is closer than 0.45 to the point. The stone itself, the
        /// launcher, the shooter and other stones are excluded.
        /// </summary>
        private Entity HitEntity(Vec3d q)
        {
            long shooterId = FiredBy?.EntityId ?? -1;
            return World.GetNearestEntity(q, 3f, 3f, e =>
                e.EntityId != EntityId && e.EntityId != LauncherId && e.EntityId != shooterId && e.Alive && e.IsInteractable &&
                !(e is EntityOnagerStone) &&
                e.SelectionBox.ToDouble().Translate(e.Pos.X, e.Pos.Y, e.Pos.Z)
                    .ShortestDistanceFrom(q.X, q.Y, q.Z) < 0.45);
        }

        /// <summary>
        /// The position is moved to the landing point first, so the client effect and any later
        /// despawn use it.
        /// </summary>
        private void Land(Vec3d at)
        {
            done = true;
            Pos.X = at.X;
            Pos.Y = at.Y;
            Pos.Z = at.Z;
            if (Api is ICoreClientAPI capi)
            {
                // Клиент только показывает удар, урон считает сервер.
                try { OnagerImpactFx.Play(capi, at, OnagerBallistics.At(start, vel, g, age + 0.02).SubCopy(at), WatchedAttributes.GetFloat("lrad", 2f), Ammo); }
                catch (Exception ex) { Api.Logger.Warning("[braveria] онагр, эффект удара: {0}", ex.Message); }
                return;
            }
            if (Api.Side != EnumAppSide.Server) return;
            // Errors in Impact are logged and the stone is still removed, so a failed impact can't
            // leave it lying in the world.
            try { Impact(at); }
            catch (Exception ex) { Api.Logger.Warning("[braveria] онагр, падение камня: {0}", ex); }
            Die(EnumDespawnReason.Removed);
        }

        /// <summary>
        /// The entity search reaches r + 2 so that large entities whose centre lies beyond r but
        /// whose box edge is within r are still found. The exact test then uses the distance to the
        /// selection box.
        /// </summary>
        private void Impact(Vec3d at)
        {
            float r = S.Radius;
            long shooterId = FiredBy?.EntityId ?? -1;
            var hit = World.GetEntitiesAround(at, r + 2f, r + 2f, e =>
                e.Alive && e.IsInteractable && e.EntityId != EntityId && e.EntityId != LauncherId && e.EntityId != shooterId &&
                !(e is EntityOnagerStone));
            foreach (var e in hit)
            {
                if (!CanDealDamage(e)) continue;
                double dist = e.SelectionBox.ToDouble().Translate(e.Pos.X, e.Pos.Y, e.Pos.Z)
                    .ShortestDistanceFrom(at.X, at.Y, at.Z);
                if (dist > r) continue;
                // Damage falls linearly from full at distance 0 to MinDamageMul at distance r. For
                // example, MinDamageMul = 0.3 and dist = r/2 gives 1 − 0.7 × 0.5 = 0.65. Knockback
                // scales by the same factor.
                float fall = 1 - (1 - S.MinDamageMul) * (float)(dist / r);
                float dmg = S.Damage * fall;
                var src = new DamageSource
                {
                    Source = FiredBy is EntityPlayer ? EnumDamageSource.Player : EnumDamageSource.Entity,
                    SourceEntity = this,
                    CauseEntity = FiredBy,
                    SourcePos = at.Clone(),
                    Type = EnumDamageType.BluntAttack,
                    DamageTier = S.DamageTier,
                    KnockbackStrength = S.Knockback * fall
                };
                if (e.ShouldReceiveDamage(src, dmg)) e.ReceiveDamage(src, dmg);
            }

            // Block damage is handed to FortSystem using the stats' block damage and radius. The
            // null-conditional call skips it when that system is absent.
            Api.ModLoader.GetModSystem<FortSystem>(true)?.Impact(World, at, S.BlockDamage, S.BlockRadius, FiredBy);

            World.PlaySoundAt(new AssetLocation("game:sounds/effect/crusher-impact1"), at.X, at.Y, at.Z, null, true, 64);
            World.PlaySoundAt(new AssetLocation("game:sounds/effect/stonecrush"), at.X, at.Y, at.Z, null, true, 32, 0.8f);
        }
    }

    /// <summary>Набор для установки онагра на выбранный блок, лицом по взгляду игрока.</summary>
    public class ItemOnagerKit : Item
    {
        /// <summary>
        /// The client only blocks the default action; the server does the placing and consumes the
        /// kit.
        /// </summary>
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
        {
            if (blockSel == null || !(byEntity is EntityPlayer eplr)) return;
            handHandling = EnumHandHandling.PreventDefaultAction;
            if (api.Side != EnumAppSide.Server) return;

            IPlayer player = byEntity.World.PlayerByUid(eplr.PlayerUID);
            // Placement requires build-or-break access to the clicked block under land claims.
            if (player == null || !byEntity.World.Claims.TryAccess(player, blockSel.Position, EnumBlockAccessFlags.BuildOrBreak)) return;

            var code = new AssetLocation(Attributes?["placeEntity"].AsString("lhinsignia:onager") ?? "lhinsignia:onager");
            EntityProperties type = byEntity.World.GetEntityType(code);
            if (type == null)
            {
                api.Logger.Error("[braveria] онагр: нет сущности {0}", code);
                return;
            }
            Entity entity = byEntity.World.ClassRegistry.CreateEntity(type);
            if (entity == null) return;

            float yawOffset = type.Attributes?["yawOffsetDeg"].AsFloat(180f) ?? 180f;
            Vec3f view = byEntity.Pos.GetViewVector();
            // When the selection was not already offset, the face normal steps into the
            // neighbouring cell. Adding 0.5 centres the machine on that cell in X and Z.
            entity.Pos.X = blockSel.Position.X + (blockSel.DidOffset ? 0 : blockSel.Face.Normali.X) + 0.5;
            entity.Pos.Y = blockSel.Position.Y + (blockSel.DidOffset ? 0 : blockSel.Face.Normali.Y);
            entity.Pos.Z = blockSel.Position.Z + (blockSel.DidOffset ? 0 : blockSel.Face.Normali.Z) + 0.5;
            // The yaw from the view direction plus the type's yaw offset (180° by default) is
            // wrapped into [0, 2π). It is also stored as a watched attribute next to the position.
            entity.Pos.Yaw = GameMath.Mod(OnagerBallistics.YawToward(view.X, view.Z, yawOffset), GameMath.TWOPI);
            entity.WatchedAttributes.SetFloat("lhoYaw", entity.Pos.Yaw);
            byEntity.World.SpawnEntity(entity);

            // In creative mode the kit is not used up.
            if (player.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                slot.TakeOut(1);
                slot.MarkDirty();
            }
        }

        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            return new WorldInteraction[]
            {
                new WorldInteraction { ActionLangCode = "heldhelp-place", MouseButton = EnumMouseButton.Right }
            }.Append(base.GetHeldInteractionHelp(inSlot));
        }
    }

    public static class OnagerImpactFx
    {
        private static readonly Random rnd = new Random();

        /// <summary>
        /// Удар о кладку: крошево блока, осколки заряда, пыль, искры от твёрдого материала,
        /// тряска камеры вблизи и звук.
        /// </summary>
        public static void Play(ICoreClientAPI capi, Vec3d at, Vec3d travel, float radius, ItemStack ammo)
        {
            IClientWorldAccessor world = capi.World;
            double tl = travel.Length();
            // A near-zero travel vector falls back to straight down.
            Vec3d dir = tl > 1e-6 ? new Vec3d(travel.X / tl, travel.Y / tl, travel.Z / tl) : new Vec3d(0, -1, 0);

            // Ищем первый твёрдый блок по ходу полёта, иначе берём блок под точкой удара.
            BlockPos cell = null;
            Block cellBlock = null;
            // Scans 0.05 to 0.9 blocks ahead in 0.05 steps for the first block that has collision
            // boxes. Air and boxless blocks such as plants are skipped.
            for (double s = 0.05; s <= 0.9; s += 0.05)
            {
                Vec3d q = at.AddCopy(dir.X * s, dir.Y * s, dir.Z * s);
                var bp = new BlockPos((int)Math.Floor(q.X), (int)Math.Floor(q.Y), (int)Math.Floor(q.Z));
                Block b = world.BlockAccessor.GetBlock(bp);
                if (b == null || b.Id == 0 || b.CollisionBoxes == null || b.CollisionBoxes.Length == 0) continue;
                cell = bp;
                cellBlock = b;
                break;
            }
            if (cell == null)
            {
                // If nothing solid lies ahead, the block 0.3 below the impact point is used
                // instead.
                cell = new BlockPos((int)Math.Floor(at.X), (int)Math.Floor(at.Y - 0.3), (int)Math.Floor(at.Z));
                cellBlock = world.BlockAccessor.GetBlock(cell);
            }
            // Какая грань блока смотрит на точку удара.
            double lx = at.X - cell.X - 0.5, ly = at.Y - cell.Y - 0.5, lz = at.Z - cell.Z - 0.5;
            // Picks the face on the axis where the point lies furthest from the block centre. For
            // example, offsets (0.4, 0.5, 0.1) select UP.
            BlockFacing face = Math.Abs(lx) >= Math.Abs(ly) && Math.Abs(lx) >= Math.Abs(lz)
                ? (lx > 0 ? BlockFacing.EAST : BlockFacing.WEST)
                : Math.Abs(ly) >= Math.Abs(lz)
                    ? (ly > 0 ? BlockFacing.UP : BlockFacing.DOWN)
                    : (lz > 0 ? BlockFacing.SOUTH : BlockFacing.NORTH);
            Vec3f n = face.Normalf;
            // Точка удара чуть вынесена из грани наружу.
            var hit = new Vec3d(at.X + n.X * 0.05, at.Y + n.Y * 0.05, at.Z + n.Z * 0.05);

            // Effect scale is half the radius, held to 0.6–2.2. For example, radius 3 gives 1.5
            // and radius 6 gives 2.2.
            float k = GameMath.Clamp(radius / 2f, 0.6f, 2.2f);
            int stone = cellBlock != null && cellBlock.Id != 0 ? cellBlock.GetRandomColor(capi, cell, face) : ColorUtil.ToRgba(255, 140, 130, 120);
            int sr = ColorUtil.ColorR(stone), sg = ColorUtil.ColorG(stone), sb = ColorUtil.ColorB(stone);
            // Dust is the block colour brightened per channel, capped at 255, with partial alpha.
            int dust = ColorUtil.ToRgba(150, Math.Min(255, sr + 35), Math.Min(255, sg + 32), Math.Min(255, sb + 28));

            EnumBlockMaterial mat = cellBlock?.BlockMaterial ?? EnumBlockMaterial.Stone;
            // Hard materials add sparks and switch the break sound.
            bool hard = mat == EnumBlockMaterial.Stone || mat == EnumBlockMaterial.Brick
                || mat == EnumBlockMaterial.Ore || mat == EnumBlockMaterial.Metal;

            // Крошево самого блока, отлетающее от грани.
            if (cellBlock != null && cellBlock.Id != 0)
            {
                world.SpawnCubeParticles(cell, hit, 0.35f * k, (int)(55 * k), 0.9f, null, new Vec3f(n.X * 6, n.Y * 6 + 2, n.Z * 6));
                world.SpawnCubeParticles(cell, hit, 0.25f * k, (int)(10 * k), 2.1f, null, new Vec3f(n.X * 3, n.Y * 3 + 2.5f, n.Z * 3));
            }
            // Осколки самого заряда.
            if (ammo != null)
                world.SpawnCubeParticles(hit, ammo, 0.4f, 18, 1.1f, null, new Vec3f(n.X * 3 - (float)dir.X * 2f, 3, n.Z * 3 - (float)dir.Z * 2f));
            // Основной клуб: движется наружу по нормали и медленно оседает.
            Puff(capi, hit, 0.25 * k, n, 1.2f, 4, dust, (int)(36 * k), 0.9f * k, 2.6f, 3.2f, -0.01f);
            // Брызги пыли веером в плоскости грани.
            for (int i = 0; i < (int)(26 * k); i++)
            {
                // Perp and Cross give two axes lying in the face plane, so the angle a spreads the
                // spray around the normal at speed 2.2–3.8. A small 0.4 push along the normal
                // moves it away from the face.
                double a = rnd.NextDouble() * Math.PI * 2;
                Vec3f p2 = Perp(n), p3 = Cross(n, p2);
                double sp = 2.2 + rnd.NextDouble() * 1.6;
                var vel = new Vec3f(
                    (float)((Math.Cos(a) * p2.X + Math.Sin(a) * p3.X) * sp + n.X * 0.4),
                    (float)((Math.Cos(a) * p2.Y + Math.Sin(a) * p3.Y) * sp + n.Y * 0.4),
                    (float)((Math.Cos(a) * p2.Z + Math.Sin(a) * p3.Z) * sp + n.Z * 0.4));
                var spray = new SimpleParticleProperties(1, 1, dust, hit, hit, vel, vel,
                    1.8f + (float)rnd.NextDouble(), -0.005f, 0.5f * k, 0.8f * k, EnumParticleModel.Quad);
                spray.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 1.8f);
                spray.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -55);
                spray.WithTerrainCollision = true;
                world.SpawnParticles(spray);
            }
            // Оседающее облако пыли, висит дольше остального.
            var cloud = new SimpleParticleProperties((int)(10 * k), (int)(16 * k), ColorUtil.ToRgba(90, Math.Min(255, sr + 45), Math.Min(255, sg + 42), Math.Min(255, sb + 38)),
                hit.AddCopy(-0.8 * k, -0.3, -0.8 * k), hit.AddCopy(0.8 * k, 1.2 * k, 0.8 * k),
                new Vec3f(-0.15f, -0.05f, -0.15f), new Vec3f(0.15f, 0.08f, 0.15f), 6.5f, 0.02f, 1.2f * k, 2f * k, EnumParticleModel.Quad);
            cloud.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, 0.8f);
            cloud.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -14);
            world.SpawnParticles(cloud);

            // Искры от удара о твёрдый материал.
            if (hard)
            {
                for (int i = 0; i < (int)(14 * k); i++)
                {
                    var sv = new Vec3f(n.X * 4f + (float)(rnd.NextDouble() - 0.5) * 6, n.Y * 4f + 1.5f + (float)rnd.NextDouble() * 3, n.Z * 4f + (float)(rnd.NextDouble() - 0.5) * 6);
                    var spark = new SimpleParticleProperties(1, 1, ColorUtil.ToRgba(255, 70, 190, 255), hit, hit,
                        sv, sv,
                        0.35f + (float)rnd.NextDouble() * 0.35f, 1.2f, 0.05f, 0.08f, EnumParticleModel.Quad);
                    spark.VertexFlags = 255;
                    spark.WithTerrainCollision = true;
                    world.SpawnParticles(spark);
                }
            }

            // Ещё несколько раз досыпаем крошево и пыль с грани.
            if (cellBlock != null && cellBlock.Id != 0)
            {
                // The callbacks capture their own copies of the cell and hit point.
                BlockPos c2 = cell.Copy();
                Vec3d h2 = hit.Clone();
                // Four more small bursts follow at these millisecond delays, so debris keeps
                // trickling off the face.
                foreach (int delay in new[] { 180, 420, 700, 1050 })
                    capi.Event.RegisterCallback(_ =>
                    {
                        world.SpawnCubeParticles(c2, h2.AddCopy(0, -0.1, 0), 0.25f * k, 5, 0.7f, null, new Vec3f(n.X * 0.6f, -0.5f, n.Z * 0.6f));
                        var trickle = new SimpleParticleProperties(2, 4, dust, h2.AddCopy(-0.2, -0.2, -0.2), h2.AddCopy(0.2, 0, 0.2),
                            new Vec3f(-0.1f, -0.8f, -0.1f), new Vec3f(0.1f, -0.3f, 0.1f), 1.6f, 0.15f, 0.25f, 0.5f, EnumParticleModel.Quad);
                        trickle.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -60);
                        world.SpawnParticles(trickle);
                    }, delay);
            }

            // Тряска камеры вблизи удара.
            EntityPlayer plr = capi.World.Player?.Entity;
            if (plr != null)
            {
                double d = plr.Pos.DistanceTo(at);
                // The shake fades linearly to zero at 28 blocks. For example, k = 1 at 14 blocks
                // gives 0.45 × 0.5 = 0.225.
                if (d < 28) capi.World.AddCameraShake((float)(0.45 * k * (1 - d / 28)));
            }

            world.PlaySoundAt(new AssetLocation("game", hard ? "sounds/block/rock-break-pickaxe" : "sounds/block/gravel"),
                hit.X, hit.Y, hit.Z, null, true, 32, 0.9f);
            // The rockslide sound follows 140 ms later, its volume scaled by k up to 1.
            capi.Event.RegisterCallback(_ => world.PlaySoundAt(new AssetLocation("game", "sounds/effect/rockslide"),
                hit.X, hit.Y, hit.Z, null, true, 48, 0.55f * Math.Min(1, k)), 140);
        }

        /// <summary>
        /// Spawns count single particles inside a cube of half-size spread. Each moves along n at a
        /// speed between vMin and vMax, with sideways jitter of ±1.2 and an upward lift of 0–1.4,
        /// and its life varies between 0.7 and 1.3 of the given value.
        /// </summary>
        private static void Puff(ICoreClientAPI capi, Vec3d at, double spread, Vec3f n, float vMin, float vMax,
            int color, int count, float size, float grow, float life, float grav)
        {
            for (int i = 0; i < count; i++)
            {
                float sp = vMin + (float)rnd.NextDouble() * (vMax - vMin);
                var v = new Vec3f(n.X * sp + (float)(rnd.NextDouble() - 0.5) * 2.4f,
                    n.Y * sp + (float)rnd.NextDouble() * 1.4f,
                    n.Z * sp + (float)(rnd.NextDouble() - 0.5) * 2.4f);
                var p = new SimpleParticleProperties(1, 1, color, at.AddCopy(-spread, -spread, -spread),
                    at.AddCopy(spread, spread, spread), v, v, life * (0.7f + 0.6f * (float)rnd.NextDouble()),
                    grav, size * 0.7f, size * 1.2f, EnumParticleModel.Quad);
                p.SizeEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, grow);
                p.OpacityEvolve = EvolvingNatFloat.create(EnumTransformFunction.LINEAR, -40);
                p.WithTerrainCollision = true;
                capi.World.SpawnParticles(p);
            }
        }

        /// <summary>
        /// Returns an axis that is not parallel to n: the X axis for near-vertical normals,
        /// otherwise the Y axis. For axis-aligned face normals it is exactly perpendicular.
        /// </summary>
        private static Vec3f Perp(Vec3f n) { return Math.Abs(n.Y) > 0.9f ? new Vec3f(1, 0, 0) : new Vec3f(0, 1, 0); }
        private static Vec3f Cross(Vec3f a, Vec3f b) { return new Vec3f(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
    }
}
