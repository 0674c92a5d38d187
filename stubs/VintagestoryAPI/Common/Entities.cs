// Stand-in of the engine's API (not the engine): entities, their positions, stats, controls, types and animations,
// with only the members the mod and the host call. Movement physics is not rebuilt: positions change when code sets them.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch;
        public int Dimension;
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
        public void SetFrom(EntityPos pos) { X = pos.X; Y = pos.Y; Z = pos.Z; Yaw = pos.Yaw; Pitch = pos.Pitch; Dimension = pos.Dimension; }
        public double DistanceTo(Vec3d pos) => Math.Sqrt((X - pos.X) * (X - pos.X) + (Y - pos.Y) * (Y - pos.Y) + (Z - pos.Z) * (Z - pos.Z));
        /// <summary>Unit view vector: yaw 0 looks along +Z, yaw 90° along +X, a positive pitch looks down.</summary>
        public Vec3f GetViewVector()
        {
            float cp = (float)Math.Cos(Pitch);
            return new Vec3f((float)Math.Sin(Yaw) * cp, -(float)Math.Sin(Pitch), (float)Math.Cos(Yaw) * cp);
        }
    }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
    }

    public class EntityControls
    {
        public bool ShiftKey, CtrlKey;
    }

    public class EntityStats
    {
        readonly Dictionary<string, Dictionary<string, float>> cats = new Dictionary<string, Dictionary<string, float>>();
        readonly HashSet<(string, string)> transient = new HashSet<(string, string)>();
        public void Set(string category, string code, float value, bool persistent = false)
        {
            if (!cats.TryGetValue(category, out var c)) cats[category] = c = new Dictionary<string, float>();
            c[code] = value;
            if (persistent) transient.Remove((category, code)); else transient.Add((category, code));
        }
        /// <summary>What a save and load keeps: the modifiers set as persistent.</summary>
        public void DropTransient() { foreach (var (cat, code) in transient) Remove(cat, code); transient.Clear(); }
        public void Remove(string category, string code) { if (cats.TryGetValue(category, out var c)) c.Remove(code); }
        public float GetBlended(string category) => 1 + (cats.TryGetValue(category, out var c) ? c.Values.Sum() : 0);
    }

    public class EntityClientProperties
    {
        public AssetLocation ShapePath;
        public Shape LoadedShape;
        public Dictionary<string, AnimationMetaData> AnimationsByMetaCode = new Dictionary<string, AnimationMetaData>();
    }

    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
        public Vec2f HitBoxSize = new Vec2f(1, 1);
        public float Health;
        public EntityClientProperties Client = new EntityClientProperties();
    }

    public class Vec2f
    {
        public float X, Y;
        public Vec2f(float x, float y) { X = x; Y = y; }
    }

    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public float AnimationSpeed = 1;
        public float EaseInSpeed = 10, EaseOutSpeed = 10;
        public EnumAnimationBlendMode BlendMode;
        public Dictionary<string, float> ElementWeight = new Dictionary<string, float>();
        public Dictionary<string, EnumAnimationBlendMode> ElementBlendMode = new Dictionary<string, EnumAnimationBlendMode>();
    }

    public class RunningAnimation
    {
        public AnimationMetaData meta;
        public float CurrentFrame, BlendedWeight, EasingFactor;
    }

    public interface IAnimator { }

    public interface IAnimationManager
    {
        IAnimator Animator { get; }
        bool StartAnimation(AnimationMetaData animdata);
        bool StartAnimation(string configCode);
        void StopAnimation(string code);
        bool IsAnimationActive(params string[] anims);
        RunningAnimation GetAnimationState(string anim);
    }

    /// <summary>Keeps the running animations and their frames; the host advances them each client frame.</summary>
    public class AnimationManager : IAnimationManager, IAnimator
    {
        public Entity entity;
        public readonly Dictionary<string, RunningAnimation> Active = new Dictionary<string, RunningAnimation>();
        public IAnimator Animator => entity.Properties?.Client?.LoadedShape != null || entity is EntityPlayer ? this : null;
        public bool StartAnimation(AnimationMetaData animdata)
        {
            if (animdata?.Code == null || Active.ContainsKey(animdata.Code)) return false;
            Active[animdata.Code] = new RunningAnimation { meta = animdata };
            return true;
        }
        public bool StartAnimation(string configCode)
        {
            var metas = entity.Properties?.Client?.AnimationsByMetaCode;
            return StartAnimation(metas != null && metas.TryGetValue(configCode, out var m) ? m : new AnimationMetaData { Code = configCode, Animation = configCode });
        }
        public void StopAnimation(string code) { if (code != null) Active.Remove(code); }
        public bool IsAnimationActive(params string[] anims) => anims.Any(Active.ContainsKey);
        public RunningAnimation GetAnimationState(string anim) => anim != null && Active.TryGetValue(anim, out var r) ? r : null;
        public void OnFrame(float dt)
        {
            foreach (var r in Active.Values)
            {
                int frames = entity.Properties?.Client?.LoadedShape?.Animations?.FirstOrDefault(a => a.Code == r.meta.Animation)?.QuantityFrames ?? 0;
                r.CurrentFrame += dt * 30 * r.meta.AnimationSpeed;
                if (frames > 0 && r.meta.AnimationSpeed > 0) r.CurrentFrame %= frames;
            }
        }
    }

    public abstract class Entity
    {
        public long EntityId;
        public EntityPos Pos = new EntityPos();
        public IWorldAccessor World;
        public ICoreAPI Api;
        public EntityProperties Properties;
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public EntityStats Stats = new EntityStats();
        public bool Alive = true;
        public bool ShapeModified;
        public IAnimationManager AnimManager;
        public AssetLocation Code => Properties?.Code;
        public Cuboidf SelectionBox => new Cuboidf(-Properties.HitBoxSize.X / 2, 0, -Properties.HitBoxSize.X / 2, Properties.HitBoxSize.X / 2, Properties.HitBoxSize.Y, Properties.HitBoxSize.X / 2);
        public bool IsOnFire
        {
            get => WatchedAttributes.GetBool("onFire");
            set => WatchedAttributes.SetBool("onFire", value);
        }
        public virtual bool IsInteractable => true;
        public virtual double FrustumSphereRadius => Math.Max(3, Math.Max(Properties.HitBoxSize.X, Properties.HitBoxSize.Y));

        public virtual void Initialize(EntityProperties properties, ICoreAPI api, long InChunkIndex3d)
        {
            Properties = properties; Api = api; World = api.World;
            AnimManager = new AnimationManager { entity = this };
        }
        public virtual void OnGameTick(float dt)
        {
            if (IsOnFire && Api.Side == EnumAppSide.Server)
            {
                if (World.ElapsedMilliseconds - WatchedAttributes.GetLong("onFireSince") > 8000) IsOnFire = false;
                else if (this is EntityAgent) ReceiveDamage(new DamageSource { Source = EnumDamageSource.Internal, Type = EnumDamageType.Fire }, 0.5f * dt);
            }
        }
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode) { }
        public virtual bool ShouldReceiveDamage(DamageSource damageSource, float damage) => Alive;
        /// <summary>
        /// In this stub the base entity ignores all damage and returns false; in Vintage Story the
        /// base class hands the damage to the entity's behaviors, which apply it.
        /// </summary>
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage) => false;
        public virtual void Ignite()
        {
            WatchedAttributes.SetLong("onFireSince", World.ElapsedMilliseconds);
            IsOnFire = true;
        }
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            Alive = false;
            // This stub despawns an entity the moment it dies; in Vintage Story a creature that
            // dies of damage stays in the world as a corpse for a while.
            World.DespawnEntity(this, new EntityDespawnData { Reason = reason });
        }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void OnReceivedServerPos(bool isTeleport) { }
        public virtual void OnTesselation(ref Shape entityShape, string shapePathForLogging) { }
        public virtual void MarkShapeModified() { ShapeModified = true; }
        public virtual string GetName() => Lang.Get(Code.Domain + ":item-creature-" + Code.Path);
        public virtual string GetInfoText() => "";
        public virtual WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player) => new WorldInteraction[0];
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
        public virtual bool TryGiveItemStack(ItemStack itemstack) => false;
        public override bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive || damage <= 0) return false;
            float max = Properties.Health;
            if (max <= 0) return false;
            // This stub keeps health as a single float under "health" in WatchedAttributes and
            // applies the damage itself; in Vintage Story the health behavior does this and keeps
            // health in a "health" subtree.
            float hp = WatchedAttributes.GetFloat("health", max) - damage;
            WatchedAttributes.SetFloat("health", Math.Max(0, hp));
            if (hp <= 0) Die(EnumDespawnReason.Death, damageSource);
            return true;
        }
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public IPlayer Player;
        public Vec3d LocalEyePos = new Vec3d(0, 1.6, 0);
        public Vec3d CameraPos => Pos.XYZ.Add(LocalEyePos.X, LocalEyePos.Y, LocalEyePos.Z);
        public override bool TryGiveItemStack(ItemStack itemstack) => Player?.InventoryManager?.TryGiveItemstack(itemstack) ?? false;
        public override string GetName() => Player?.PlayerName ?? "player";
    }
}
