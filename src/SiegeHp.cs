/*
 * Tracks a fortification's hit points in a watched attribute and treats an unset value as the
 * given maximum. TypeMul gives per-damage-type multipliers and Melee gives held-weapon damage, for
 * callers to pass to Damage. Damage lowers HP, stamps the hit time and plays HitFx. TryRepair
 * reads that stamp to hold off repairs for RepairDelaySec after a hit, then consumes one matching
 * item per repair. BreakFx and Drop handle destruction with break effects and salvage stacks,
 * while InfoLine, Err and Msg format status and notices for players.
 */
using System;
using LHCore;
using LHCore.Ui;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace BraveRia
{
    /// <summary>
    /// One salvage entry as read by Drop: an asset code, a type ("block", or anything else for
    /// item) and a count.
    /// </summary>
    public class SiegeSalvage
    {
        public string Code;
        public string Type = "item";
        public int Qty = 1;
    }

    public class SiegeHpProps
    {
        public float MaxHp = 900;
        public float BaseHp = 80;
        public float HpPerStage = 120;
        /// <summary>
        /// Per-type damage multipliers chosen by TypeMul; blunt also covers crushing, and fire also
        /// covers heat.
        /// </summary>
        public float BluntMul = 1, SlashingMul = 0.6f, PiercingMul = 0.1f, FireMul = 1, OtherMul = 0.3f;
        /// <summary>
        /// Used by Melee: a held axe multiplies attack power by AxeMul, other weapons by MeleeMul.
        /// </summary>
        public float MeleeMul = 0.5f, AxeMul = 4f, MinMeleePower = 1.01f;
        public float FireDps = 8f;
        /// <summary>
        /// Wildcard asset pattern that the held item must match in TryRepair.
        /// </summary>
        public string RepairItem = "game:plank-*";
        public float RepairHp = 12;
        /// <summary>
        /// Seconds after the last hit during which TryRepair refuses to repair.
        /// </summary>
        public float RepairDelaySec = 30;
        public float RecoilHp = 3;
        public SiegeSalvage[] Salvage;
    }

    /// <summary>
    /// Damage, repair, salvage and wood hit/break effects for a fortification entity.
    /// </summary>
    public static class SiegeHp
    {
        public const string KHp = "lhoHp";
        public const string KLastHit = "lhoLastHit";
        /// <summary>
        /// Shared by all entities and filled on the first successful lookup; a failed lookup is
        /// retried on the next call.
        /// </summary>
        private static ItemStack woodStack;

        /// <summary>
        /// An entity with no stored HP reads as full, so new fortifications need no setup.
        /// </summary>
        public static float Get(Entity e, float max) => e.WatchedAttributes.GetFloat(KHp, max);
        public static void Set(Entity e, float hp) => e.WatchedAttributes.SetFloat(KHp, hp);

        public static float TypeMul(SiegeHpProps p, EnumDamageType t)
        {
            switch (t)
            {
                case EnumDamageType.BluntAttack: return p.BluntMul;
                case EnumDamageType.Crushing: return p.BluntMul;
                case EnumDamageType.SlashingAttack: return p.SlashingMul;
                case EnumDamageType.PiercingAttack: return p.PiercingMul;
                case EnumDamageType.Fire: return p.FireMul;
                case EnumDamageType.Heat: return p.FireMul;
                // Heal damage does nothing to a fortification.
                case EnumDamageType.Heal: return 0;
                default: return p.OtherMul;
            }
        }

        public static float Melee(SiegeHpProps p, ItemSlot slot)
        {
            ItemStack st = slot?.Itemstack;
            if (st?.Collectible == null) return 0;
            float pw = st.Collectible.GetAttackPower(st);
            // Attack power under MinMeleePower deals nothing. Example with defaults: an axe of
            // power 3 deals 12, and a non-axe of power 4 deals 2.
            if (pw < p.MinMeleePower) return 0;
            return pw * (st.Collectible.Tool == EnumTool.Axe ? p.AxeMul : p.MeleeMul);
        }

        /// <returns>True if this hit reduced HP to zero.</returns>
        public static bool Damage(Entity e, float max, float dmg)
        {
            // Zero or negative damage, and any damage to a dead entity, is ignored without
            // effects.
            if (dmg <= 0 || !e.Alive) return false;
            float hp = Get(e, max) - dmg;
            // Stored HP never goes below zero, but the return value uses the unclamped result, so
            // any hit landing while HP is already zero also returns true.
            Set(e, Math.Max(0, hp));
            // Stamps the hit time that TryRepair's delay counts from.
            e.WatchedAttributes.SetLong(KLastHit, e.World.ElapsedMilliseconds);
            HitFx(e, dmg);
            return hp <= 0;
        }

        private static ItemStack Wood(IWorldAccessor w)
        {
            if (woodStack == null)
            {
                Item i = w.GetItem(new AssetLocation("game:plank-oak"));
                if (i != null) woodStack = new ItemStack(i, 1);
            }
            return woodStack;
        }

        public static void HitFx(Entity e, float dmg)
        {
            IWorldAccessor w = e.World;
            // Volume grows with damage from 0.4 to 1; for example, 30 damage gives 0.9.
            float vol = GameMath.Clamp(0.4f + dmg / 60f, 0.4f, 1);
            w.PlaySoundAt(new AssetLocation("game:sounds/held/shieldblock-wood-heavy"), e.Pos.X, e.Pos.Y + 1, e.Pos.Z, null, 0.7f + (float)w.Rand.NextDouble() * 0.2f, 24, vol);
            // Hits of 25 or more add a creak.
            if (dmg >= 25) w.PlaySoundAt(new AssetLocation("game:sounds/block/woodcreak_2"), e.Pos.X, e.Pos.Y + 1, e.Pos.Z, null, 0.8f, 32, vol);
            ItemStack wood = Wood(w);
            // Particle count is half the damage, clamped to 4 through 30; for example, 10 damage
            // gives 5. No particles spawn if the plank item is unavailable.
            if (wood != null)
                w.SpawnCubeParticles(e.Pos.XYZ.Add(0, 1, 0), wood, 1.2f, (int)GameMath.Clamp(dmg / 2, 4, 30), 0.8f, null, new Vec3f(0, 2, 0));
        }

        public static void BreakFx(Entity e)
        {
            IWorldAccessor w = e.World;
            w.PlaySoundAt(new AssetLocation("game:sounds/tool/breakreinforced"), e.Pos.X, e.Pos.Y + 1, e.Pos.Z, null, 0.6f, 48, 1.0f);
            w.PlaySoundAt(new AssetLocation("game:sounds/block/woodcreak_4"), e.Pos.X, e.Pos.Y + 1, e.Pos.Z, null, 0.6f, 48, 1.0f);
            w.PlaySoundAt(new AssetLocation("game:sounds/thud"), e.Pos.X, e.Pos.Y + 1, e.Pos.Z, null, 0.5f, 48, 1.0f);
            ItemStack wood = Wood(w);
            if (wood != null) w.SpawnCubeParticles(e.Pos.XYZ.Add(0, 1, 0), wood, 2f, 80, 1f, null, new Vec3f(0, 3, 0));
        }

        public static bool TryRepair(Entity e, SiegeHpProps p, float max, ItemSlot slot, IServerPlayer sp)
        {
            ItemStack it = slot?.Itemstack;
            // Returns false (not handled) for an empty hand or no configured repair item; the next
            // lines also return false for a non-matching item or full HP.
            if (it?.Collectible == null || string.IsNullOrEmpty(p.RepairItem)) return false;
            if (!WildcardUtil.Match(new AssetLocation(p.RepairItem), it.Collectible.Code)) return false;
            float hp = Get(e, max);
            if (hp >= max - 0.01f) return false;
            long last = e.WatchedAttributes.GetLong(KLastHit), now = e.World.ElapsedMilliseconds;
            // A stamp later than now is treated as no recent hit. During the delay the call still
            // returns true, marking the interaction handled without taking an item. Example: with
            // a 30 s delay and a hit 12.4 s ago, the player is told 18 seconds remain.
            if (last > 0 && last <= now && now - last < p.RepairDelaySec * 1000f)
            {
                Err(sp, "siege-repair-wait", (int)Math.Ceiling(p.RepairDelaySec - (now - last) / 1000f));
                return true;
            }

            // Each repair consumes one item and raises HP by RepairHp, up to max.
            slot.TakeOut(1);
            slot.MarkDirty();
            Set(e, Math.Min(max, hp + p.RepairHp));
            e.World.PlaySoundAt(new AssetLocation("game:sounds/block/planks"), e.Pos.X, e.Pos.Y + 1, e.Pos.Z, null, true, 16, 1);
            e.World.PlaySoundAt(new AssetLocation("game:sounds/block/anvil1"), e.Pos.X, e.Pos.Y + 1, e.Pos.Z, null, 0.8f, 16, 0.5f);
            return true;
        }

        public static void Drop(IWorldAccessor w, Vec3d at, string code, string type, int qty)
        {
            if (qty <= 0 || string.IsNullOrEmpty(code)) return;
            AssetLocation loc = new AssetLocation(code);
            // Looks in the registry named by type first, then the other one, so a type naming the
            // wrong registry still resolves.
            CollectibleObject o = type == "block" ? (CollectibleObject)w.GetBlock(loc) : w.GetItem(loc);
            if (o == null) o = type == "block" ? (CollectibleObject)w.GetItem(loc) : w.GetBlock(loc);
            if (o == null) return;
            // Splits the quantity into full stacks; for example, 70 with a stack limit of 64
            // spawns 64 and then 6.
            int stack = Math.Max(1, o.MaxStackSize);
            while (qty > 0)
            {
                int q = Math.Min(stack, qty); qty -= q;
                // Each stack lands up to 0.5 off horizontally and 0.5 above the given point.
                w.SpawnItemEntity(new ItemStack(o, q), at.AddCopy(w.Rand.NextDouble() - 0.5, 0.5, w.Rand.NextDouble() - 0.5), null);
            }
        }

        /// <summary>
        /// HP is rounded up, so any fraction above zero shows as at least 1.
        /// </summary>
        public static string InfoLine(Entity e, float max) => Lang.Get("lhinsignia:siege-hp", (int)Math.Ceiling(Get(e, max)), (int)max);
        public static void Err(IServerPlayer sp, string key, params object[] args) => LHNotice.Send(sp, "braveria", "lhinsignia:" + key, args);
        /// <summary>
        /// Does nothing when there is no player.
        /// </summary>
        public static void Msg(IServerPlayer sp, string key, params object[] args) { if (sp != null) sp.SendMessage(GlobalConstants.GeneralChatGroup, Lang.GetL(sp.LanguageCode, "lhinsignia:" + key, args), EnumChatType.Notification); }

        // Utilities
        public static bool Matches(string pattern, ItemStack st) => st?.Collectible != null && !string.IsNullOrEmpty(pattern) && WildcardUtil.Match(new AssetLocation(pattern), st.Collectible.Code);

        /// <summary>The first few resolvable stacks a pattern accepts, each sized to the given quantity within its stack limit.</summary>
        public static ItemStack[] Samples(IWorldAccessor w, string pattern, int qty, int limit = 8)
        {
            System.Collections.Generic.List<ItemStack> o = new System.Collections.Generic.List<ItemStack>();
            AssetLocation loc = new AssetLocation(pattern);
            // Items come before blocks, each quantity is clamped to 1 through MaxStackSize, and at
            // most limit stacks are returned.
            foreach (Item i in w.SearchItems(loc)) { if (o.Count >= limit) break; o.Add(new ItemStack(i, Math.Max(1, Math.Min(qty, i.MaxStackSize)))); }
            if (o.Count < limit) foreach (Block b in w.SearchBlocks(loc)) { if (o.Count >= limit) break; o.Add(new ItemStack(b, Math.Max(1, Math.Min(qty, b.MaxStackSize)))); }
            return o.ToArray();
        }
    }
}
