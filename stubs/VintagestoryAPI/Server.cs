// Stand-in for the game's server API (Vintagestory.API.Server), not the game: what the server gives
// the mod, driven by the stand-in game in Game.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameStandIn;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI
    {
        ServerNetwork Network { get; }
        ServerWorld World { get; }
        string GetOrCreateDataPath(string foldername);
    }

    public interface IServerPlayer : IPlayer
    {
        PlayerInventoryManager InventoryManager { get; }
        void SendMessage(int groupId, string message, EnumChatType chatType);
    }

    public interface IServerNetworkChannel
    {
        IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler);
        void BroadcastPacket<T>(T message);
    }

    public class ServerApi : ICoreServerAPI
    {
        private readonly string dataFolder;

        public ServerNetwork Network { get; }
        public ServerWorld World { get; }

        public ServerApi(Game game, string dataFolder)
        {
            this.dataFolder = dataFolder;
            Network = new ServerNetwork(game);
            World = new ServerWorld(game);
        }

        public string GetOrCreateDataPath(string foldername)
        {
            var path = Path.Combine(dataFolder, foldername);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public class ServerWorld
    {
        private readonly Game game;

        internal ServerWorld(Game game)
        {
            this.game = game;
        }

        public IPlayer[] AllOnlinePlayers => game.Players.ToArray<IPlayer>();

        /// <summary>The game clock.</summary>
        public long ElapsedMilliseconds => game.ElapsedMilliseconds;
    }

    public class ServerNetwork
    {
        private readonly Game game;
        private readonly Dictionary<string, ServerChannel> channels = new Dictionary<string, ServerChannel>();

        internal ServerNetwork(Game game)
        {
            this.game = game;
        }

        public IServerNetworkChannel RegisterChannel(string channelName)
        {
            return channels[channelName] = new ServerChannel(game, channelName);
        }

        internal ServerChannel Channel(string name) => channels.GetValueOrDefault(name);
    }

    public class ServerChannel : NetworkChannel, IServerNetworkChannel
    {
        internal ServerChannel(Game game, string name) : base(game, name)
        {
        }

        public IServerNetworkChannel RegisterMessageType<T>()
        {
            Register<T>();
            return this;
        }

        public IServerNetworkChannel SetMessageHandler<T>(Action<IServerPlayer, T> handler)
        {
            Handlers[typeof(T)] = handler;
            return this;
        }

        /// <summary>Goes to this channel on every connected client.</summary>
        public void BroadcastPacket<T>(T message)
        {
            var bytes = Encode(message);
            foreach (var client in Game.Clients)
            {
                Game.Send(() => client.Network.Channel(Name)?.Receive<T>(bytes));
            }
        }

        internal void Receive<T>(IServerPlayer from, byte[] bytes)
        {
            if (Handlers.TryGetValue(typeof(T), out var handler)) ((Action<IServerPlayer, T>)handler)(from, Decode<T>(bytes));
        }
    }

    public class ServerPlayer : IServerPlayer
    {
        private readonly Game game;

        public ServerPlayer(Game game, string name, EntityPlayer entity)
        {
            this.game = game;
            PlayerName = name;
            Entity = entity;
        }

        /// <summary>
        /// A new GUID is made on every join, so the same name gets a different UID each time,
        /// whereas the game keeps a player's UID across sessions.
        /// </summary>
        public string PlayerUID { get; } = Guid.NewGuid().ToString();
        public string PlayerName { get; }
        public EntityPlayer Entity { get; }
        public PlayerInventoryManager InventoryManager { get; } = new PlayerInventoryManager();

        /// <summary>The text travels to this player's client chat like a packet.</summary>
        public void SendMessage(int groupId, string message, EnumChatType chatType)
        {
            // groupId and chatType are ignored here, unlike the game, which shows the message in
            // that chat group with that type.
            game.Send(() => game.OnChat(PlayerName, message));
        }
    }
}
