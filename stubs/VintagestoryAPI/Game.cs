// Stand-in for the game itself, the host program that loads the mod, not the game: a flat, empty world,
// a server, and one client per player who joins, each running its own instance of the mod. The example
// and the tests drive it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace GameStandIn
{
    public class Game
    {
        public const int FrameMs = 20;
        public const double ViewDistance = 128;

        private readonly Type modType;
        private readonly Dictionary<string, ClientApi> clients = new Dictionary<string, ClientApi>();
        private List<Action> inFlight = new List<Action>();

        /// <summary>A chat message reached a client: (that client's player, text).</summary>
        public event Action<string, string> Chat;

        /// <summary>A client started or stopped showing an animation: (that client's player, the player
        /// whose entity shows it, animation code, started).</summary>
        public event Action<string, string, string, bool> AnimationChanged;

        public long ElapsedMilliseconds { get; private set; }
        public ServerApi Server { get; }
        internal List<ServerPlayer> Players { get; } = new List<ServerPlayer>();
        internal IEnumerable<ClientApi> Clients => clients.Values;

        /// <summary>Starts the server with its data folder and the mod's ModSystem type.</summary>
        public Game(string dataFolder, Type modType)
        {
            this.modType = modType;
            Server = new ServerApi(this, dataFolder);
            StartMod().StartServerSide(Server);
        }

        private ModSystem StartMod() => (ModSystem)Activator.CreateInstance(modType);

        /// <summary>The player stands at x, z on the ground, facing +Z; its client starts the mod.</summary>
        public void Join(string name, double x, double z)
        {
            var player = new ServerPlayer(this, name, new EntityPlayer(new EntityPos { X = x, Z = z }));
            var client = new ClientApi(this, player);
            clients.Add(name, client);
            Players.Add(player);
            StartMod().StartClientSide(client);
        }

        public ServerPlayer Player(string name) => Players.FirstOrDefault(p => p.PlayerName == name)
            ?? throw new KeyNotFoundException(name + " is not online");

        public ClientApi Client(string name) => clients.TryGetValue(name, out var client) ? client
            : throw new KeyNotFoundException(name + " is not online");

        public void Move(string name, double x, double z)
        {
            var pos = Player(name).Entity.Pos;
            pos.X = x;
            pos.Z = z;
        }

        /// <summary>Turns name to face other; on the flat world that is level.</summary>
        public void Look(string name, string other)
        {
            var pos = Player(name).Entity.Pos;
            var target = Player(other).Entity.Pos;
            pos.Yaw = (float)Math.Atan2(target.X - pos.X, target.Z - pos.Z);
            pos.Pitch = 0;
        }

        /// <summary>As the game's give command does.</summary>
        public bool Give(string name, string item, int count)
        {
            return Player(name).InventoryManager.TryGiveItemstack(new ItemStack(item, count), true);
        }

        public void KeyDown(string name, GlKeys key) => Client(name).Input.Key(key, true);

        public void KeyUp(string name, GlKeys key) => Client(name).Input.Key(key, false);

        /// <summary>Runs the clock in frames: what was sent before a frame arrives in it, then the
        /// clients' timers that are due fire.</summary>
        public void Run(int milliseconds)
        {
            for (var end = ElapsedMilliseconds + milliseconds; ElapsedMilliseconds < end;)
            {
                ElapsedMilliseconds += FrameMs;
                var arriving = inFlight;
                inFlight = new List<Action>();
                arriving.ForEach(arrive => arrive());
                foreach (var client in clients.Values.ToList()) client.Event.Tick();
            }
        }

        /// <summary>What is sent arrives in the next frame, never inside the send.</summary>
        internal void Send(Action arrive) => inFlight.Add(arrive);

        internal void OnChat(string name, string text) => Chat?.Invoke(name, text);

        internal void OnAnimationChanged(string viewer, string shown, string code, bool started)
        {
            AnimationChanged?.Invoke(viewer, shown, code, started);
        }

        internal static double Distance(EntityPos a, EntityPos b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
        }
    }

    /// <summary>A named channel with its message types; packets travel as protobuf-net bytes.</summary>
    public abstract class NetworkChannel
    {
        private readonly HashSet<Type> messageTypes = new HashSet<Type>();
        protected readonly Dictionary<Type, Delegate> Handlers = new Dictionary<Type, Delegate>();

        protected NetworkChannel(Game game, string name)
        {
            Game = game;
            Name = name;
        }

        protected Game Game { get; }
        public string Name { get; }

        protected void Register<T>() => messageTypes.Add(typeof(T));

        /// <summary>Only a registered message type may be sent.</summary>
        protected byte[] Encode<T>(T message)
        {
            if (!messageTypes.Contains(typeof(T)))
            {
                throw new InvalidOperationException(typeof(T).Name + " is not registered on channel " + Name);
            }
            using var stream = new MemoryStream();
            Serializer.Serialize(stream, message);
            return stream.ToArray();
        }

        protected static T Decode<T>(byte[] bytes) => Serializer.Deserialize<T>(new MemoryStream(bytes));
    }
}
