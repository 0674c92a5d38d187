// Stand-in of the game program (not the game): the server and client APIs, their events, network loopback and
// logging, over the in-memory world in World.cs. Nothing here holds the mod's rules; it only plays the game's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Host
{
    public class Logger : ILogger
    {
        readonly string side;
        public Logger(string side) { this.side = side; }
        void Put(string kind, string format, object[] args)
        {
            string text;
            try { text = args == null || args.Length == 0 ? format : string.Format(format, args); } catch (FormatException) { text = format; }
            Game.Out($"[{side} {kind}] {text}");
        }
        /// <summary>
        /// Notifications are dropped here, while the game's logger writes them to the log like the
        /// other levels.
        /// </summary>
        public void Notification(string format, params object[] args) { }
        public void Warning(string format, params object[] args) => Put("warning", format, args);
        public void Error(string format, params object[] args) => Put("error", format, args);
        public void Audit(string format, params object[] args) => Put("audit", format, args);
    }

    public class EventApi : IServerEventAPI, IClientEventAPI
    {
        class Timer { public long Id, At; public int Interval; public Action<float> Fn; }
        readonly List<Timer> timers = new List<Timer>();
        readonly Game game;
        long nextId = 1;
        public readonly List<(IRenderer r, EnumRenderStage stage)> Renderers = new List<(IRenderer, EnumRenderStage)>();
        public EventApi(Game game) { this.game = game; }

        public event PlayerDelegate PlayerJoin;
        public event PlayerDelegate PlayerDisconnect;
        public event BlockPlacedDelegate DidPlaceBlock;
        public event MouseEventDelegate MouseDown;
        public void FireJoin(IServerPlayer p) => PlayerJoin?.Invoke(p);
        public void FirePlaced(IServerPlayer p, int old, BlockSelection sel, ItemStack st) => DidPlaceBlock?.Invoke(p, old, sel, st);
        public void FireMouse(MouseEvent e) => MouseDown?.Invoke(e);

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            timers.Add(new Timer { Id = nextId, At = game.Ms + millisecondInterval + initialDelayOffsetMs, Interval = millisecondInterval, Fn = onGameTick });
            return nextId++;
        }
        public void UnregisterGameTickListener(long listenerId) => timers.RemoveAll(t => t.Id == listenerId);
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
        {
            timers.Add(new Timer { Id = nextId, At = game.Ms + millisecondDelay, Interval = -1, Fn = onDelayedCallback });
            return nextId++;
        }
        public void DropCallbacks() => timers.RemoveAll(t => t.Interval < 0);
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.RemoveAll(x => x.r == renderer && x.stage == renderStage);

        public void Run()
        {
            foreach (var t in timers.Where(t => t.At <= game.Ms).ToList())
            {
                if (!timers.Contains(t)) continue;
                float dt = (t.Interval < 0 ? game.Ms - t.At + 50 : t.Interval) / 1000f;
                if (t.Interval < 0) timers.Remove(t); else t.At += t.Interval;
                try { t.Fn(dt); }
                catch (Exception e) { Game.Out("[exception in a tick] " + e); }
            }
        }
    }

    /// <summary>A named channel of one side; packets are serialized with protobuf-net and delivered at the next step.</summary>
    public class Channel : IServerNetworkChannel, IClientNetworkChannel
    {
        public readonly string Name;
        readonly SideApi side;
        public readonly Dictionary<Type, Delegate> Handlers = new Dictionary<Type, Delegate>();
        public Channel(SideApi side, string name) { this.side = side; Name = name; }
        /// <summary>
        /// The type is not recorded, so any type protobuf-net can serialize may be sent, while the
        /// game's channel keeps a list of registered message types.
        /// </summary>
        public INetworkChannel RegisterMessageType<T>() => this;
        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) { Handlers[typeof(T)] = handler; return this; }
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { Handlers[typeof(T)] = handler; return this; }
        static byte[] Bytes<T>(T message) { var ms = new MemoryStream(); Serializer.Serialize(ms, message); return ms.ToArray(); }
        /// <summary>
        /// Only the local player receives the packet; any other player passed in is skipped, where
        /// the game sends to each listed player.
        /// </summary>
        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            foreach (var p in players) if (p == side.Game.LocalServerPlayer) side.Game.ToClient.Add((Name, typeof(T), Bytes(message), null));
        }
        public void SendPacket<T>(T message) => side.Game.ToServer.Add((Name, typeof(T), Bytes(message), side.Game.LocalServerPlayer));
        public void Deliver(Type type, byte[] data, IServerPlayer from)
        {
            if (!Handlers.TryGetValue(type, out var h)) return;
            object msg = Serializer.NonGeneric.Deserialize(type, new MemoryStream(data));
            if (h.Method.GetParameters().Length == 2) h.DynamicInvoke(from, msg); else h.DynamicInvoke(msg);
        }
    }

    public class ModLoader : IModLoader
    {
        public readonly List<ModSystem> Systems = new List<ModSystem>();
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
            => Systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));
    }

    /// <summary>One side (server or client) with its own registries, world, events and channels.</summary>
    public abstract class SideApi : ICoreAPI, INetworkAPI, IServerNetworkAPI, IClientNetworkAPI, IClassRegistryAPI
    {
        public readonly Game Game;
        public readonly World WorldImpl;
        public readonly EventApi Events;
        public readonly ModLoader Loader = new ModLoader();
        public readonly Dictionary<string, Channel> Channels = new Dictionary<string, Channel>();
        public readonly Dictionary<string, Type> BlockClasses = new Dictionary<string, Type> { ["Block"] = typeof(Block) };
        public readonly Dictionary<string, Type> ItemClasses = new Dictionary<string, Type> { ["Item"] = typeof(Item) };
        public readonly Dictionary<string, Type> EntityClasses = new Dictionary<string, Type>
        {
            ["EntityPlayer"] = typeof(EntityPlayer), ["EntityAgent"] = typeof(EntityAgent), ["EntityItem"] = typeof(EntityItem)
        };
        public readonly Dictionary<string, Type> BlockEntityClasses = new Dictionary<string, Type>();
        public readonly Dictionary<string, Type> BehaviorClasses = new Dictionary<string, Type>();
        public abstract EnumAppSide Side { get; }
        public ILogger Logger { get; }

        protected SideApi(Game game, string name)
        {
            Game = game;
            Logger = new Logger(name);
            Events = new EventApi(game);
            WorldImpl = new World(this);
        }
        public IWorldAccessor World => WorldImpl;
        public IModLoader ModLoader => Loader;
        public INetworkAPI Network => this;
        public IEventAPI Event => Events;
        public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockEntityType) => BlockEntityClasses[className] = blockEntityType;
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => BehaviorClasses[className] = blockBehaviorType;
        public void RegisterItemClass(string className, Type itemType) => ItemClasses[className] = itemType;
        public void RegisterEntity(string className, Type entity) => EntityClasses[className] = entity;
        public INetworkChannel RegisterChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : Channels[channelName] = new Channel(this, channelName);
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);

        public Entity CreateEntity(EntityProperties entityType)
        {
            if (entityType?.Class == null || !EntityClasses.TryGetValue(entityType.Class, out var t)) return null;
            var e = (Entity)Activator.CreateInstance(t);
            e.Properties = entityType;
            return e;
        }
    }

    public class ServerSide : SideApi, ICoreServerAPI, IServerAPI, IServerConfig, IWorldManagerAPI
    {
        public ServerSide(Game game) : base(game, "server") { }
        public override EnumAppSide Side => EnumAppSide.Server;
        IServerEventAPI ICoreServerAPI.Event => Events;
        IServerNetworkAPI ICoreServerAPI.Network => this;
        public IServerAPI Server => this;
        public IServerConfig Config => this;
        public bool AllowPvP { get; set; } = true;
        public IWorldManagerAPI WorldManager => this;
        /// <summary>
        /// Every chunk counts as present for every player here, unlike the game, which answers from
        /// the chunks that player's client has been sent.
        /// </summary>
        public bool HasChunk(int chunkX, int chunkY, int chunkZ, IServerPlayer player) => true;
    }

    public class ClientSide : SideApi, ICoreClientAPI, IRenderAPI, ITextureAtlasAPI, IStandardShaderProgram
    {
        public ClientSide(Game game) : base(game, "client") { }
        public override EnumAppSide Side => EnumAppSide.Client;
        IClientWorldAccessor ICoreClientAPI.World => WorldImpl;
        IClientEventAPI ICoreClientAPI.Event => Events;
        IClientNetworkAPI ICoreClientAPI.Network => this;
        public IRenderAPI Render => this;
        public IGuiAPI Gui { get; } = new GuiAPI();
        public ITextureAtlasAPI BlockTextureAtlas => this;
        /// <summary>
        /// The game is never paused in this stub.
        /// </summary>
        public bool IsGamePaused => false;
        public void ShowChatMessage(string message) => Game.Out("[client chat] " + message);
        public void TriggerIngameError(object sender, string errorCode, string text) => Game.Out($"[client notice {errorCode}] {text}");

        // What was drawn since the last report.
        public int MeshesUploaded, MeshesDrawn, Rects, Shakes;
        public float Shake;
        public readonly List<string> Textures = new List<string>();
        readonly Dictionary<string, int> textureIds = new Dictionary<string, int>();
        /// <summary>
        /// The frame size is fixed here, whereas the game reports the actual size of its window.
        /// </summary>
        public int FrameWidth => 1920;
        public int FrameHeight => 1080;
        /// <summary>
        /// Each read gives a fresh all-zero matrix rather than the game's current camera and
        /// projection matrices.
        /// </summary>
        public float[] CameraMatrixOriginf => new float[16];
        public float[] CurrentProjectionMatrix => new float[16];
        public MeshRef UploadMesh(MeshData data) { MeshesUploaded++; return new MeshRef { VerticesCount = data.VerticesCount }; }
        /// <summary>
        /// Nothing is freed here, and the shader setters below discard their values, so meshes are
        /// only counted, never drawn as the game would.
        /// </summary>
        public void DeleteMesh(MeshRef vao) { }
        public void RenderMesh(MeshRef meshRef) => MeshesDrawn++;
        public void GlDisableCullFace() { }
        public void GlEnableCullFace() { }
        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null) => this;
        public int Tex2D { set { } }
        public float[] ModelMatrix { set { } }
        public float[] ViewMatrix { set { } }
        public float[] ProjectionMatrix { set { } }
        public int ExtraGlow { set { } }
        public void Stop() { }
        public int GetOrLoadTexture(AssetLocation name)
        {
            string key = name.ToString();
            if (textureIds.TryGetValue(key, out int id)) return id;
            if (!File.Exists(Path.Combine(Game.AssetsDir, name.Domain, name.Path))) return 0;
            return textureIds[key] = textureIds.Count + 1;
        }
        public void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null)
            => Textures.Add(textureIds.FirstOrDefault(kv => kv.Value == textureid).Key ?? "#" + textureid);
        public void RenderRectangle(float posX, float posY, float posZ, float width, float height, int color) => Rects++;
        public TextureAtlasPosition this[AssetLocation textureLocation]
            => File.Exists(Path.Combine(Game.AssetsDir, textureLocation.Domain, "textures", textureLocation.Path + ".png")) ? new TextureAtlasPosition { atlasTextureId = 1, x2 = 1, y2 = 1 } : null;
        public TextureAtlasPosition UnknownTexturePosition { get; } = new TextureAtlasPosition { atlasTextureId = 1, x2 = 1, y2 = 1 };
    }
}
