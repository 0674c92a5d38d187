// Stand-in of the game program (not the game): reads one command a line from standard input and plays it as the
// player would, printing what the game would show. See README.md for the command table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Host
{
    public class Commands
    {
        public readonly Game G;
        Game.PlayerPair me;
        public Commands(Game g) { G = g; me = g.Players[0]; }

        static void Main()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var c = new Commands(new Game());
            string line;
            while ((line = Console.ReadLine()) != null) c.Run(line);
        }

        Player SP => me.Server;
        Player CP => me.Client;
        EntityPlayer SE => me.Server.Entity;
        EntityPlayer CE => (EntityPlayer)G.Client.WorldImpl.GetEntityById(SE.EntityId) ?? SE;
        ItemSlot Hand => SP.Inv.ActiveHotbarSlot;
        static int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static BlockPos Pos(string[] a, int i) => new BlockPos(I(a[i]), I(a[i + 1]), I(a[i + 2]));
        CollectibleObject Find(string code) => (CollectibleObject)G.Server.WorldImpl.GetItem(new AssetLocation(code)) ?? G.Server.WorldImpl.GetBlock(new AssetLocation(code));

        public void Run(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            Game.Out("> " + line.Trim());
            bool Flag(string f) => a.Contains(f);
            try
            {
                SE.Controls.ShiftKey = Flag("shift"); SE.Controls.CtrlKey = Flag("ctrl");
                switch (a[0])
                {
                    case "give":
                        var c = Find(a[1]);
                        if (c == null) { Game.Out("no such item or block: " + a[1]); break; }
                        Hand.Itemstack = new ItemStack(c, a.Length > 2 ? I(a[2]) : 1);
                        break;
                    case "empty": Hand.Itemstack = null; break;
                    case "craft": Craft(a.Skip(1).ToArray()); break;
                    case "tp": SE.Pos.X = F(a[1]); SE.Pos.Y = F(a[2]); SE.Pos.Z = F(a[3]); G.Sync(); break;
                    case "look": SE.Pos.Yaw = F(a[1]) * GameMath.DEG2RAD; SE.Pos.Pitch = F(a[2]) * GameMath.DEG2RAD; G.Sync(); break;
                    case "face":
                        double dx = F(a[1]) + 0.5 - SE.Pos.X, dy = F(a[2]) + 0.5 - (SE.Pos.Y + 1.6), dz = F(a[3]) + 0.5 - SE.Pos.Z;
                        SE.Pos.Yaw = (float)Math.Atan2(dx, dz); SE.Pos.Pitch = -(float)Math.Atan2(dy, Math.Sqrt(dx * dx + dz * dz));
                        G.Sync(); break;
                    case "place": Place(Pos(a, 1)); break;
                    // Only OnBlockInteractStart runs here, once on each side, with the face fixed
                    // to up and the hit point at the block's centre. While the button is held, the
                    // game also keeps calling OnBlockInteractStep and ends with
                    // OnBlockInteractStop, and neither call happens in this command.
                    case "use":
                    {
                        var sel = new BlockSelection { Position = Pos(a, 1), Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 0.5, 0.5) };
                        G.Client.WorldImpl.GetBlock(sel.Position)?.OnBlockInteractStart(G.Client.WorldImpl, CP, sel);
                        G.Server.WorldImpl.GetBlock(sel.Position)?.OnBlockInteractStart(G.Server.WorldImpl, SP, sel);
                        G.Sync();
                        break;
                    }
                    // Only OnHeldInteractStart runs, with firstEvent true and no entity selection.
                    // The game follows it with OnHeldInteractStep while the button is held and
                    // OnHeldInteractStop on release, and neither call comes here.
                    case "useitem":
                    {
                        var face = a.Length > 4 && BlockFacing.FromCode(a[4]) != null ? BlockFacing.FromCode(a[4]) : BlockFacing.UP;
                        var sel = new BlockSelection { Position = Pos(a, 1), Face = face, HitPosition = new Vec3d(0.5, 0.5, 0.5) };
                        var st = Hand.Itemstack;
                        if (st == null) { Game.Out("empty hand"); break; }
                        var h = EnumHandHandling.NotHandled;
                        G.Client.WorldImpl.GetItem(st.Code)?.OnHeldInteractStart(Hand, CE, sel, null, true, ref h);
                        h = EnumHandHandling.NotHandled;
                        st.Collectible.OnHeldInteractStart(Hand, SE, sel, null, true, ref h);
                        G.Sync();
                        break;
                    }
                    case "break": G.Server.WorldImpl.BreakBlock(Pos(a, 1), SP); G.Sync(); break;
                    case "ignite": Ignite(Pos(a, 1), F(a[4]), false); break;
                    case "lightfrom": Ignite(Pos(a, 1), F(a[4]), true); break;
                    case "interact":
                    case "attack":
                    {
                        var mode = a[0] == "attack" ? EnumInteractMode.Attack : EnumInteractMode.Interact;
                        long id = long.Parse(a[1]);
                        var ce = G.Client.WorldImpl.GetEntityById(id);
                        var se = G.Server.WorldImpl.GetEntityById(id);
                        if (se == null) { Game.Out("no entity " + id); break; }
                        ce?.OnInteract(CE, Hand, ce.Pos.XYZ, mode);
                        se.OnInteract(SE, Hand, se.Pos.XYZ, mode);
                        G.Sync();
                        break;
                    }
                    // Only MouseDown is fired, and no MouseUp follows, unlike a real click in the
                    // game.
                    case "mouse":
                    {
                        BlockSelection bs = null; EntitySelection es = null;
                        var eye = CE.Pos.XYZ.Add(CE.LocalEyePos.X, CE.LocalEyePos.Y, CE.LocalEyePos.Z);
                        G.Client.WorldImpl.RayTraceForSelection(eye, CE.Pos.Pitch, CE.Pos.Yaw, 30, ref bs, ref es, null, e => e.EntityId != CE.EntityId);
                        CP.CurrentEntitySelection = es;
                        var ev = new MouseEvent { Button = a.Length > 1 && a[1] == "left" ? EnumMouseButton.Left : EnumMouseButton.Right };
                        G.Client.Events.FireMouse(ev);
                        break;
                    }
                    case "spawn":
                    {
                        var type = G.Server.WorldImpl.GetEntityType(new AssetLocation(a[1]));
                        if (type == null) { Game.Out("no entity type " + a[1]); break; }
                        var e = G.Server.CreateEntity(type);
                        e.Pos.X = F(a[2]); e.Pos.Y = F(a[3]); e.Pos.Z = F(a[4]);
                        if (a.Length > 5) e.Pos.Yaw = F(a[5]) * GameMath.DEG2RAD;
                        G.Server.WorldImpl.SpawnEntity(e);
                        Game.Out($"spawned {type.Code} as {e.EntityId}");
                        G.Sync();
                        break;
                    }
                    case "wait": Wait(F(a[1])); break;
                    case "as":
                        me = G.Players.FirstOrDefault(p => p.Server.PlayerName == a[1]) ?? G.AddPlayer(a[1], SE.Pos.XYZ);
                        break;
                    case "mode": SP.Data.CurrentGameMode = a[1] == "creative" ? EnumGameMode.Creative : EnumGameMode.Survival; break;
                    case "claim": G.Claims.Add(new Claim { Owner = SP.PlayerUID, Lo = Pos(a, 1), Hi = Pos(a, 4) }); break;
                    case "reload": G.Reload(); break;
                    case "info": Info(a); break;
                    case "help": Help(a); break;
                    case "held": Held(); break;
                    case "entities":
                        foreach (var e in G.Server.WorldImpl.Entities.Values) Game.Out(Describe(e));
                        break;
                    case "block":
                    {
                        var p = Pos(a, 1);
                        var b = G.Server.WorldImpl.GetBlock(p);
                        Game.Out($"block {p}: {b?.Code} (id {b?.Id}){(G.Server.WorldImpl.GetBlockEntity(p) != null ? " with block entity" : "")}");
                        break;
                    }
                    case "inv":
                        for (int i = 0; i < SP.Inv.Hotbar.Length; i++)
                            if (SP.Inv.Hotbar[i].Itemstack != null) Game.Out($"slot {i}{(i == SP.Inv.Active ? " (active)" : "")}: {SP.Inv.Hotbar[i].Itemstack}");
                        break;
                    case "gui":
                        foreach (var d in G.Client.Gui.OpenedGuis) { Game.Out($"dialog {d.DialogCode}:"); foreach (var l in d.Describe()) Game.Out("  " + l); }
                        break;
                    case "press":
                    {
                        string label = string.Join(" ", a.Skip(1));
                        if (!G.Client.Gui.OpenedGuis.ToList().Any(d => d.Press(label))) Game.Out("no button " + label);
                        break;
                    }
                    case "shape":
                        Game.Out("shape: " + string.Join(", ", G.ShapeElements.GetValueOrDefault(long.Parse(a[1])) ?? new string[0]));
                        break;
                    case "anim":
                    {
                        var e = G.Client.WorldImpl.GetEntityById(long.Parse(a[1]));
                        if (e?.AnimManager is AnimationManager am)
                            Game.Out("animations: " + string.Join(", ", am.Active.Values.Select(r => $"{r.meta.Code}@{r.CurrentFrame:0.#}")));
                        break;
                    }
                    default: Game.Out("unknown command " + a[0]); break;
                }
            }
            catch (Exception e) { Game.Out("[exception] " + e); }
            finally { SE.Controls.ShiftKey = SE.Controls.CtrlKey = false; }
        }

        public void Wait(float seconds)
        {
            var cs = G.Client;
            cs.WorldImpl.Particles = 0; cs.MeshesUploaded = cs.MeshesDrawn = cs.Rects = cs.Shakes = 0; cs.Shake = 0; cs.Textures.Clear();
            for (int i = 0; i < (int)Math.Round(seconds * 20); i++) G.Step();
            var drew = new List<string>();
            if (cs.WorldImpl.Particles > 0) drew.Add($"particles {cs.WorldImpl.Particles}");
            if (cs.MeshesUploaded > 0) drew.Add($"meshes uploaded {cs.MeshesUploaded}, drawn {cs.MeshesDrawn}");
            if (cs.Rects > 0) drew.Add($"hud rectangles {cs.Rects}");
            if (cs.Textures.Count > 0) drew.Add($"hud textures {cs.Textures.Count} ({string.Join(", ", cs.Textures.Distinct())})");
            foreach (var kv in cs.WorldImpl.Highlights) drew.Add($"highlight slot {kv.Key}: {kv.Value} blocks");
            if (cs.Shakes > 0) drew.Add($"camera shake {cs.Shake:0.##}");
            if (drew.Count > 0) Game.Out("[client drew] " + string.Join("; ", drew));
            cs.WorldImpl.Highlights.Clear();
        }

        /// <summary>
        /// The placement aim is fixed to the up face at the block's centre, where the game takes
        /// the face and hit point from where the player looks.
        /// </summary>
        void Place(BlockPos pos)
        {
            var st = Hand.Itemstack;
            if (st?.Block == null) { Game.Out("not holding a block"); return; }
            var w = G.Server.WorldImpl;
            var sel = new BlockSelection { Position = pos, Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 0.5, 0.5), DidOffset = true };
            int old = w.GetBlock(pos)?.Id ?? 0;
            string fail = null;
            if (!st.Block.TryPlaceBlock(w, SP, st, sel, ref fail)) { Game.Out("place failed: " + Lang.Get(fail ?? "?")); return; }
            G.Server.Events.FirePlaced(SP, old, sel, st);
            if (SP.Data.CurrentGameMode != EnumGameMode.Creative) { Hand.TakeOut(1); Hand.MarkDirty(); }
            Game.Out($"placed {w.GetBlock(pos)?.Code}");
            G.Sync();
        }

        void Ignite(BlockPos pos, float seconds, bool stack)
        {
            var b = G.Server.WorldImpl.GetBlock(pos) as IIgnitable;
            if (b == null) { Game.Out("not ignitable"); return; }
            var state = EnumIgniteState.NotIgnitable;
            for (float t = 0; t <= seconds + 1e-3; t += 0.05f)
            {
                state = stack ? b.OnTryIgniteStack(SE, pos, Hand, t) : b.OnTryIgniteBlock(SE, pos, t);
                if (state == EnumIgniteState.NotIgnitable || state == EnumIgniteState.NotIgnitablePreventDefault) break;
                if (state == EnumIgniteState.IgniteNow)
                {
                    if (!stack) { var h = EnumHandling.PassThrough; b.OnTryIgniteBlockOver(SE, pos, t, ref h); }
                    break;
                }
                G.Step();
            }
            Game.Out("ignite: " + state);
            G.Sync();
        }

        /// <summary>
        /// Recipes are matched without grid layout: each pattern letter, with separators and blanks
        /// removed, must claim a distinct input whose code and item or block type match that
        /// ingredient, and every input must be used. Each input counts as one piece, ingredient
        /// quantities and attributes are not checked, and the crafting hooks get a null recipe,
        /// whereas the game's grid matches shaped recipes by position.
        /// </summary>
        void Craft(string[] codes)
        {
            var inputs = codes.Select(code => new ItemSlot { Itemstack = Find(code) is CollectibleObject c ? new ItemStack(c, 1) : null }).ToArray();
            if (inputs.Any(s => s.Itemstack == null)) { Game.Out("unknown input"); return; }
            foreach (var (r, dom) in G.Recipes())
            {
                var pattern = ((string)r["ingredientPattern"] ?? "").Replace(",", "").Replace("\t", "").Replace(" ", "").Replace("_", "");
                var ings = (JObject)r["ingredients"];
                if (pattern.Length != inputs.Length) continue;
                var free = inputs.ToList();
                var used = new List<(ItemSlot slot, JObject ing)>();
                foreach (char ch in pattern)
                {
                    var ing = (JObject)ings[ch.ToString()];
                    var m = free.FirstOrDefault(s => WildcardUtil.Match(new AssetLocation((string)ing["code"]), s.Itemstack.Collectible.Code)
                        && ((string)ing["type"] ?? "item") == (s.Itemstack.Class == EnumItemClass.Block ? "block" : "item"));
                    if (m == null) break;
                    free.Remove(m); used.Add((m, ing));
                }
                if (free.Count > 0) continue;
                var oc = Find((string)r["output"]["code"]);
                var outSlot = new ItemSlot { Itemstack = new ItemStack(oc, (int?)r["output"]["quantity"] ?? 1) };
                oc.OnCreatedByCrafting(inputs, outSlot, null);
                foreach (var (slot, _) in used) slot.Itemstack?.Collectible.OnConsumedByCrafting(inputs, slot, null, null, SP, 1);
                Hand.Itemstack = outSlot.Itemstack;
                Game.Out("crafted " + outSlot.Itemstack);
                return;
            }
            Game.Out("no matching recipe");
        }

        void Info(string[] a)
        {
            var cw = G.Client.WorldImpl;
            if (a.Length >= 4)
            {
                var p = Pos(a, 1);
                Game.Out(cw.GetBlock(p)?.GetPlacedBlockInfo(cw, p, CP)?.TrimEnd() ?? "");
                return;
            }
            var e = cw.GetEntityById(long.Parse(a[1]));
            Game.Out(e?.GetInfoText()?.Trim() ?? "no entity");
        }

        static string HelpLine(WorldInteraction w)
        {
            var stacks = w.Itemstacks == null ? "" : " [" + string.Join(", ", w.Itemstacks.Select(s => s.StackSize + "x " + s.GetName())) + "]";
            return $"  {w.MouseButton.ToString().ToLowerInvariant()}{(w.HotKeyCode != null ? "+" + w.HotKeyCode : "")}: {Lang.Get(w.ActionLangCode ?? "")}{stacks}";
        }

        void Help(string[] a)
        {
            var cw = G.Client.WorldImpl;
            WorldInteraction[] list;
            if (a.Length >= 4)
            {
                var p = Pos(a, 1);
                list = cw.GetBlock(p)?.GetPlacedBlockInteractionHelp(cw, new BlockSelection { Position = p }, CP);
            }
            else
            {
                var e = cw.GetEntityById(long.Parse(a[1]));
                list = e?.GetInteractionHelp(cw, new EntitySelection { Entity = e }, CP);
            }
            Game.Out("help:");
            foreach (var w in list ?? new WorldInteraction[0]) Game.Out(HelpLine(w));
        }

        void Held()
        {
            var st = Hand.Itemstack;
            if (st == null) { Game.Out("empty hand"); return; }
            var sb = new StringBuilder();
            st.Collectible.GetHeldItemInfo(Hand, sb, G.Client.WorldImpl, false);
            Game.Out($"{st} ({st.GetName()})");
            if (sb.Length > 0) Game.Out(sb.ToString().TrimEnd());
            foreach (var w in st.Collectible.GetHeldInteractionHelp(Hand) ?? new WorldInteraction[0]) Game.Out(HelpLine(w));
        }

        static string Describe(Entity e)
        {
            var sb = new StringBuilder($"{e.EntityId} {e.Code} at {e.Pos.X:0.##} {e.Pos.Y:0.##} {e.Pos.Z:0.##} yaw {e.Pos.Yaw * GameMath.RAD2DEG:0.#} alive {e.Alive}");
            if (e.WatchedAttributes.HasAttribute("health")) sb.Append($" health {e.WatchedAttributes.GetFloat("health"):0.##}");
            else if (e.Properties.Health > 0) sb.Append($" health {e.Properties.Health:0.##}");
            if (e.WatchedAttributes.HasAttribute("lhoHp")) sb.Append($" hp {e.WatchedAttributes.GetFloat("lhoHp"):0.##}");
            if (e.IsOnFire) sb.Append(" on fire");
            if (e is EntityAgent) sb.Append($" walkspeed {e.Stats.GetBlended("walkspeed"):0.##}");
            if (e is EntityItem it) sb.Append($" stack {it.Itemstack}");
            return sb.ToString();
        }
    }
}
