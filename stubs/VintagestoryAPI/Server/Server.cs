// Stand-in of the engine's API (not the engine): the server side, as the mod calls it. The host implements it.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void BlockPlacedDelegate(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack);
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IServerPlayer : IPlayer
    {
        string LanguageCode { get; }
        EnumClientState ConnectionState { get; }
        bool HasPrivilege(string privilegeCode);
        void SendIngameError(string errorCode, string message = null, params object[] langparams);
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public interface IServerConfig { bool AllowPvP { get; } }
    public interface IServerAPI { IServerConfig Config { get; } }
    public interface IWorldManagerAPI { bool HasChunk(int chunkX, int chunkY, int chunkZ, IServerPlayer player); }

    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerJoin;
        event PlayerDelegate PlayerDisconnect;
        event BlockPlacedDelegate DidPlaceBlock;
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        IServerNetworkChannel GetChannel(string channelName);
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        IServerAPI Server { get; }
        IWorldManagerAPI WorldManager { get; }
    }
}
