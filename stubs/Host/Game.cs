// Stand-in of the game program (not the game): loads the mod as the game does (mod systems by reflection, assets
// with the registered classes, the start calls), runs time in 50 ms steps and syncs the server to the client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host
{
    public class Game
    {
        public static Action<string> Out = Console.WriteLine;
        public static string AssetsDir => Path.Combine(AppContext.BaseDirectory, "assets");
        public class PlayerPair { public Player Server, Client; }

        public long Ms = 3600000; // a world that has been running a while: 0 reads as "never" to callers
        public long NextEntityId = 1;
        public readonly Random Rand = new Random(7);
        public readonly Dictionary<(int, int, int), int> Grid = new Dictionary<(int, int, int), int>();
        public readonly List<Claim> Claims = new List<Claim>();
        public readonly List<PlayerPair> Players = new List<PlayerPair>();
        public readonly List<(string ch, Type type, byte[] data, IServerPlayer from)> ToServer = new(), ToClient = new();
        public readonly ServerSide Server;
        public readonly ClientSide Client;
        public World[] Worlds => new[] { Server.WorldImpl, Client.WorldImpl };
        public Player LocalServerPlayer => Players[0].Server;
        public EntityProperties ItemEntityType = new EntityProperties { Code = new AssetLocation("game:item"), Class = "EntityItem", HitBoxSize = new Vec2f(0.25f, 0.25f) };
        public readonly Dictionary<long, string[]> ShapeElements = new Dictionary<long, string[]>();
        int rockId;

        public Game(Assembly mod = null)
        {
            mod ??= Assembly.Load("BraveRia");
            Lang.Load(AssetsDir);
            Server = new ServerSide(this);
            Client = new ClientSide(this);
            foreach (var side in new SideApi[] { Server, Client })
            {
                foreach (var t in mod.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
                {
                    var sys = (ModSystem)Activator.CreateInstance(t);
                    if (sys.ShouldLoad(side.Side)) side.Loader.Systems.Add(sys);
                }
                foreach (var s in side.Loader.Systems) s.Start(side);
                LoadAssets(side);
                foreach (var s in side.Loader.Systems) s.AssetsFinalize(side);
            }
            rockId = Server.WorldImpl.GetBlock(new AssetLocation("game:rock-granite")).Id;
            foreach (var s in Server.Loader.Systems) s.StartServerSide(Server);
            foreach (var s in Client.Loader.Systems) s.StartClientSide(Client);
            AddPlayer("player1", new Vec3d(64, 3, 64));
        }

        /// <summary>
        /// Any position not set in Grid reads as granite at y 0 to 2 and air (id 0) elsewhere, so
        /// the world is a flat three-layer floor with no generated terrain, unlike the game.
        /// </summary>
        public int BlockId(BlockPos p) => Grid.TryGetValue((p.X, p.Y, p.Z), out int id) ? id : p.Y >= 0 && p.Y <= 2 ? rockId : 0;

        // ---------- assets ----------
        static IEnumerable<(string domain, JObject o)> Json(string kind)
        {
            if (!Directory.Exists(AssetsDir)) yield break;
            foreach (var dom in Directory.GetDirectories(AssetsDir).OrderBy(d => Path.GetFileName(d) == "game" ? 0 : 1).ThenBy(d => d))
            {
                var dir = Path.Combine(dom, kind);
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => Path.GetFileName(f) == "air.json" ? 0 : 1).ThenBy(f => f))
                {
                    var tok = JToken.Parse(File.ReadAllText(f));
                    foreach (var o in tok is JArray a ? a.OfType<JObject>() : new[] { (JObject)tok }) yield return (Path.GetFileName(dom), o);
                }
            }
        }

        static JToken P(JObject o, string name) => o.GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>Every variant of a type: its code and its variant values in group order.</summary>
        static IEnumerable<(string code, List<(string g, string v)> vars)> Variants(JObject o)
        {
            var list = new List<(string, List<(string, string)>)> { ((string)P(o, "code"), new List<(string, string)>()) };
            foreach (JObject g in (P(o, "variantgroups") as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                list = list.SelectMany(x => ((JArray)P(g, "states")).Select(s => (x.Item1 + "-" + s, x.Item2.Append(((string)P(g, "code"), (string)s)).ToList()))).ToList();
            return list;
        }

        void LoadAssets(SideApi side)
        {
            var w = side.WorldImpl;
            foreach (var (dom, o) in Json("blocktypes"))
                foreach (var (code, vars) in Variants(o))
                {
                    var cls = (string)P(o, "class") ?? "Block";
                    var b = (Block)Activator.CreateInstance(side.BlockClasses.GetValueOrDefault(cls) ?? typeof(Block));
                    Fill(b, dom, code, vars, o);
                    b.EntityClass = (string)P(o, "entityClass");
                    if (Enum.TryParse((string)P(o, "blockmaterial") ?? "Stone", true, out EnumBlockMaterial m)) b.BlockMaterial = m;
                    b.Replaceable = (int?)P(o, "replaceable") ?? 0;
                    var cb = P(o, "collisionbox");
                    if (cb != null) b.CollisionBoxes = cb.Type == JTokenType.Null ? null : new[] { new Cuboidf((float)cb["x1"], (float)cb["y1"], (float)cb["z1"], (float)cb["x2"], (float)cb["y2"], (float)cb["z2"]) };
                    if ((bool?)P(o, "sidesolid")?["all"] == false) b.SideSolid = new bool[6];
                    b.Id = w.BlockList.Count;
                    w.BlockList.Add(b);
                    w.BlocksByCode[b.Code.ToString()] = b;
                }
            foreach (var (dom, o) in Json("itemtypes"))
                foreach (var (code, vars) in Variants(o))
                {
                    var it = (Item)Activator.CreateInstance(side.ItemClasses.GetValueOrDefault((string)P(o, "class") ?? "Item") ?? typeof(Item));
                    Fill(it, dom, code, vars, o);
                    if (Enum.TryParse((string)P(o, "tool"), true, out EnumTool tool)) it.Tool = tool;
                    it.AttackPower = (float?)P(o, "attackpower") ?? 0.5f;
                    it.Durability = (int?)P(o, "durability") ?? 0;
                    it.Id = w.ItemList.Count + 1;
                    w.ItemList.Add(it);
                    w.ItemsByCode[it.Code.ToString()] = it;
                }
            foreach (var (dom, o) in Json("entities"))
                foreach (var (code, vars) in Variants(o))
                {
                    var props = new EntityProperties { Code = new AssetLocation(dom, code), Class = (string)P(o, "class"), Attributes = Attr(o) };
                    var hb = P(o, "hitboxSize");
                    if (hb != null) props.HitBoxSize = new Vec2f((float)hb["x"], (float)hb["y"]);
                    foreach (var bh in (P(o, "server")?["behaviors"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                        if ((string)bh["code"] == "health") props.Health = (float?)bh["maxhealth"] ?? 20;
                    var client = P(o, "client") as JObject;
                    if (side.Side == EnumAppSide.Client && client != null)
                    {
                        var sb = (string)client["shape"]?["base"];
                        if (sb != null)
                        {
                            props.Client.ShapePath = new AssetLocation(dom, "shapes/" + sb + ".json");
                            var f = Path.Combine(AssetsDir, dom, "shapes", sb + ".json");
                            if (File.Exists(f)) props.Client.LoadedShape = Newtonsoft.Json.JsonConvert.DeserializeObject<Shape>(File.ReadAllText(f));
                        }
                        foreach (JObject a in (client["animations"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                        {
                            var meta = a.ToObject<AnimationMetaData>();
                            props.Client.AnimationsByMetaCode[meta.Code] = meta;
                        }
                    }
                    w.EntityTypes[props.Code.ToString()] = props;
                }
            foreach (var b in w.BlockList.ToList()) b.OnLoaded(side);
            foreach (var i in w.ItemList.ToList()) i.OnLoaded(side);
        }

        static JsonObject Attr(JObject o) => P(o, "attributes") is JToken t ? new JsonObject(t) : null;

        static void Fill(CollectibleObject c, string dom, string code, List<(string g, string v)> vars, JObject o)
        {
            c.Code = new AssetLocation(dom, code);
            c.Attributes = Attr(o);
            c.MaxStackSize = (int?)P(o, "maxstacksize") ?? 64;
            foreach (var (g, v) in vars) c.Variant[g] = v;
        }

        public IEnumerable<(JObject recipe, string dom)> Recipes() => Json("recipes/grid").Select(x => (x.o, x.domain));

        // ---------- players ----------
        public PlayerPair AddPlayer(string name, Vec3d at)
        {
            var inv = new Inventory();
            var data = new PlayerData();
            // Both sides' Player objects share one Inventory and one PlayerData, so a change on
            // either side shows on the other at once; in the game each side holds its own copy,
            // kept in step over the network.
            var pair = new PlayerPair
            {
                Server = new Player { PlayerUID = name, PlayerName = name, Inv = inv, Data = data },
                Client = new Player { PlayerUID = name, PlayerName = name, Inv = inv, Data = data }
            };
            Players.Add(pair);
            var e = (EntityPlayer)Server.CreateEntity(Server.WorldImpl.GetEntityType(new AssetLocation("game:player")));
            e.PlayerUID = name; e.Player = pair.Server;
            e.Pos.X = at.X; e.Pos.Y = at.Y; e.Pos.Z = at.Z;
            Server.WorldImpl.SpawnEntity(e);
            pair.Server.Entity = e;
            Server.Events.FireJoin(pair.Server);
            Sync();
            return pair;
        }

        // ---------- time ----------
        public void Step()
        {
            // Every step advances a fixed 50 ms and passes 0.05 s to all ticks, renderers and
            // animations, where the game passes the time actually elapsed.
            Ms += 50;
            Server.Events.Run();
            foreach (var e in Server.WorldImpl.Entities.Values.ToList()) if (e.Alive) Guard(() => e.OnGameTick(0.05f));
            foreach (var (ch, type, data, from) in ToServer.ToList()) { ToServer.RemoveAt(0); Guard(() => Server.Channels.GetValueOrDefault(ch)?.Deliver(type, data, from)); }
            foreach (var (ch, type, data, from) in ToClient.ToList()) { ToClient.RemoveAt(0); Guard(() => Client.Channels.GetValueOrDefault(ch)?.Deliver(type, data, null)); }
            Sync();
            Client.Events.Run();
            foreach (var e in Client.WorldImpl.Entities.Values.ToList()) if (e.Alive) Guard(() => e.OnGameTick(0.05f));
            foreach (var e in Client.WorldImpl.Entities.Values) (e.AnimManager as AnimationManager)?.OnFrame(0.05f);
            foreach (var (r, stage) in Client.Events.Renderers.OrderBy(x => x.stage).ThenBy(x => x.r.RenderOrder).ToList()) Guard(() => r.OnRenderFrame(0.05f, stage));
        }

        static void Guard(Action a)
        {
            try { a(); } catch (Exception e) { Out("[exception] " + e); }
        }

        /// <summary>Server to client: entities (spawn, despawn, position, watched attributes), block entities, players.</summary>
        public void Sync()
        {
            var sw = Server.WorldImpl; var cw = Client.WorldImpl;
            foreach (var se in sw.Entities.Values.ToList())
            {
                if (!cw.Entities.TryGetValue(se.EntityId, out var ce))
                {
                    var props = se is EntityItem ? ItemEntityType : cw.GetEntityType(se.Properties.Code);
                    ce = (Entity)Activator.CreateInstance(se.GetType());
                    ce.Properties = props; ce.EntityId = se.EntityId;
                    ce.Pos.SetFrom(se.Pos);
                    ce.WatchedAttributes.FromBytes(se.WatchedAttributes.ToBytes());
                    // The client item entity and client player get the very same ItemStack and
                    // Controls objects as on the server, not the separate copies the game's
                    // network sync would give.
                    if (ce is EntityItem ci) ci.Itemstack = ((EntityItem)se).Itemstack;
                    if (ce is EntityPlayer cp && se is EntityPlayer sp)
                    {
                        var pair = Players.First(p => p.Server.PlayerUID == sp.PlayerUID);
                        cp.PlayerUID = sp.PlayerUID; cp.Player = pair.Client; cp.Controls = sp.Controls;
                        pair.Client.Entity = cp;
                    }
                    cw.SpawnEntity(ce);
                    ce.ShapeModified = true;
                }
                else
                {
                    ce.Pos.SetFrom(se.Pos);
                    ce.WatchedAttributes.SyncFrom(se.WatchedAttributes);
                }
                if (ce.ShapeModified) Tesselate(ce);
            }
            foreach (var ce in cw.Entities.Values.ToList())
                if (!sw.Entities.ContainsKey(ce.EntityId))
                {
                    var why = sw.Despawned.GetValueOrDefault(ce.EntityId) ?? new EntityDespawnData { Reason = EnumDespawnReason.Removed };
                    ShapeElements.Remove(ce.EntityId);
                    cw.DespawnEntity(ce, why);
                }
            foreach (var pos in sw.BlockEntities.Keys.ToList()) cw.Placed(pos);
            foreach (var pos in cw.BlockEntities.Keys.ToList()) if (!sw.BlockEntities.ContainsKey(pos)) cw.Placed(pos);
            foreach (var pos in sw.DirtyBlockEntities.ToList())
                if (sw.BlockEntities.TryGetValue(pos, out var sbe) && cw.BlockEntities.TryGetValue(pos, out var cbe))
                {
                    var tree = new TreeAttribute();
                    sbe.ToTreeAttributes(tree);
                    cbe.FromTreeAttributes(tree, cw);
                }
            sw.DirtyBlockEntities.Clear();
        }

        void Tesselate(Entity ce)
        {
            ce.ShapeModified = false;
            var shape = ce.Properties.Client?.LoadedShape;
            if (shape == null) return;
            Guard(() =>
            {
                ce.OnTesselation(ref shape, ce.Properties.Client.ShapePath?.ToString());
                var names = new List<string>();
                void Walk(ShapeElement[] els) { foreach (var e in els ?? new ShapeElement[0]) { names.Add(e.Name); Walk(e.Children); } }
                Walk(shape.Elements);
                ShapeElements[ce.EntityId] = names.ToArray();
            });
        }

        /// <summary>As a restart does: every block entity and entity saved and loaded again.</summary>
        public void Reload()
        {
            var sw = Server.WorldImpl;
            Server.Events.DropCallbacks();
            foreach (var (pos, be) in sw.BlockEntities.ToList())
            {
                var tree = new TreeAttribute();
                be.ToTreeAttributes(tree);
                be.OnBlockUnloaded();
                var fresh = (BlockEntity)Activator.CreateInstance(be.GetType());
                fresh.Pos = pos; fresh.Block = be.Block;
                sw.BlockEntities[pos] = fresh;
                fresh.Initialize(Server);
                var saved = new TreeAttribute();
                saved.FromBytes(tree.ToBytes());
                fresh.FromTreeAttributes(saved, sw);
                sw.DirtyBlockEntities.Add(pos);
            }
            foreach (var e in sw.Entities.Values.ToList())
            {
                if (e is EntityPlayer) e.Stats.DropTransient();
                if (e is EntityPlayer || e is EntityItem) continue;
                byte[] attrs = e.WatchedAttributes.ToBytes();
                sw.Entities.Remove(e.EntityId);
                e.OnEntityDespawn(new EntityDespawnData { Reason = EnumDespawnReason.Unload });
                var fresh = Server.CreateEntity(e.Properties);
                fresh.EntityId = e.EntityId;
                fresh.Pos.SetFrom(e.Pos);
                fresh.WatchedAttributes.FromBytes(attrs);
                sw.SpawnEntity(fresh);
            }
            var cw = Client.WorldImpl;
            foreach (var ce in cw.Entities.Values.Where(x => x is not EntityPlayer).ToList())
            {
                cw.Entities.Remove(ce.EntityId);
                ce.OnEntityDespawn(new EntityDespawnData { Reason = EnumDespawnReason.Unload });
            }
            foreach (var (pos, be) in cw.BlockEntities.ToList()) { cw.BlockEntities.Remove(pos); be.OnBlockUnloaded(); }
            Client.Events.DropCallbacks();
            Sync();
        }
    }
}
