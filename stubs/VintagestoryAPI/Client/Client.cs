// Stand-in of the engine's API (not the engine): the client side as the mod calls it. Nothing is rendered; the host
// implements these interfaces and records what was asked (meshes, rectangles, textures, highlights, shakes).
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public delegate bool BlockFilter(BlockPos pos, Block block);
    public delegate bool EntityFilter(Entity e);
}

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowNear, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }
    public delegate void MouseEventDelegate(MouseEvent e);
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public class MouseEvent
    {
        public EnumMouseButton Button;
        public bool Handled;
    }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public string HotKeyCode;
        public ItemStack[] Itemstacks;
    }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public class MeshRef { public int VerticesCount; }

    /// <summary>Counts what is added; nothing is drawn.</summary>
    public class MeshData
    {
        /// <summary>
        /// Both capacities are ignored in this stub, unlike the engine's MeshData, which allocates
        /// vertex and index buffers of those sizes.
        /// </summary>
        public MeshData(int capacityVertices, int capacityIndices) { }
        public int VerticesCount { get; private set; }
        /// <summary>
        /// Only the vertex count goes up here; the engine's MeshData also stores the position, UV,
        /// colour and flags of each vertex.
        /// </summary>
        public void AddWithFlagsVertex(float x, float y, float z, float u, float v, int color, int flags) => VerticesCount++;
        /// <summary>
        /// Indices are dropped in this stub, and the params overload below does the same, whereas
        /// the engine's MeshData keeps them for upload.
        /// </summary>
        public void AddIndex(int index) { }
        public void AddIndices(params int[] indices) { }
    }

    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public float x1, y1, x2, y2;
    }

    public interface ITextureAtlasAPI
    {
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
    }

    public interface IStandardShaderProgram
    {
        int Tex2D { set; }
        float[] ModelMatrix { set; }
        float[] ViewMatrix { set; }
        float[] ProjectionMatrix { set; }
        int ExtraGlow { set; }
        void Stop();
    }

    public interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        MeshRef UploadMesh(MeshData data);
        void DeleteMesh(MeshRef vao);
        void RenderMesh(MeshRef meshRef);
        void GlDisableCullFace();
        void GlEnableCullFace();
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);
        int GetOrLoadTexture(AssetLocation name);
        void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null);
        void RenderRectangle(float posX, float posY, float posZ, float width, float height, int color);
    }

    public interface IClientPlayer : IPlayer
    {
        EntitySelection CurrentEntitySelection { get; }
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1f);
        void AddCameraShake(float strength);
        void RayTraceForSelection(Vec3d fromPos, float pitch, float yaw, float range, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null);
    }

    public interface IClientEventAPI : IEventAPI
    {
        event MouseEventDelegate MouseDown;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        IClientNetworkChannel GetChannel(string channelName);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        IRenderAPI Render { get; }
        IGuiAPI Gui { get; }
        ITextureAtlasAPI BlockTextureAtlas { get; }
        bool IsGamePaused { get; }
        void ShowChatMessage(string message);
        void TriggerIngameError(object sender, string errorCode, string text);
    }
}
