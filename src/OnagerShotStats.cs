/*
 * What an onager shot does on impact: entity damage with a linear falloff over Radius, tier and
 * knockback, block damage to fortifications over BlockRadius, and how much it wears the skein.
 * Of reads the stats of a shot item (code lorrivel:onagershot-<kind>) from its "onagershot"
 * attribute object; missing values keep the defaults below.
 */
using System;
using Vintagestory.API.Common;

namespace BraveRia
{
    public class OnagerShotStats
    {
        public float Radius = 2.5f, Damage = 30f, MinDamageMul = 0.3f, Knockback = 0.5f;
        public int DamageTier = 3;
        public float BlockRadius = 2.5f, BlockDamage = 20f;
        /// <summary>Multiplies the wear's PerShot.</summary>
        public float Wear = 1f;

        public static readonly OnagerShotStats Default = new OnagerShotStats();

        static bool IsShot(ItemStack st) => st?.Collectible?.Code != null && st.Collectible.Code.Domain == "lorrivel" && st.Collectible.Code.Path.StartsWith("onagershot-", StringComparison.Ordinal);

        /// <summary>Null for anything that is not a shot.</summary>
        public static OnagerShotStats Of(ItemStack st) => IsShot(st) ? st.Collectible.Attributes?["onagershot"].AsObject<OnagerShotStats>() ?? Default : null;

        /// <summary>The last code part of a shot ("stone", "boulder", "shrapnel"), "" for anything else.</summary>
        public static string KindOf(ItemStack st) => IsShot(st) ? st.Collectible.Code.Path.Substring(st.Collectible.Code.Path.LastIndexOf('-') + 1) : "";
    }
}
