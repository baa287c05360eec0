// Stand-in for the game's client API (Vintagestory.API.Client), not the game: what a player's client
// gives the mod, driven by the stand-in game in Game.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using GameStandIn;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Imitates one player's client: a key press calls the handlers of hotkeys bound to it, packets
    /// reach the server channel of the same name through the game's frame queue, timers fire on the
    /// game clock, and each client keeps its own copies of nearby player entities, with a hitbox
    /// ray test for selection.
    /// </summary>
    public enum GlKeys
    {
        ControlLeft,
        R
    }

    public enum HotkeyType
    {
        CharacterControls
    }

    public interface ICoreClientAPI
    {
        ClientInput Input { get; }
        ClientNetwork Network { get; }
        ClientEvents Event { get; }
        ClientWorld World { get; }
    }

    public interface IClientNetworkChannel
    {
        IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(Action<T> handler);
        void SendPacket<T>(T message);
    }

    /// <summary>One player's client.</summary>
    public class ClientApi : ICoreClientAPI
    {
        public ClientInput Input { get; } = new ClientInput();
        public ClientNetwork Network { get; }
        public ClientEvents Event { get; }
        public ClientWorld World { get; }

        public ClientApi(Game game, ServerPlayer player)
        {
            Network = new ClientNetwork(game, player);
            Event = new ClientEvents(game);
            World = new ClientWorld(game, player);
        }
    }

    public class ClientInput
    {
        private readonly Dictionary<string, GlKeys> hotkeyKeys = new Dictionary<string, GlKeys>();
        private readonly Dictionary<string, Func<string, bool>> hotkeyHandlers = new Dictionary<string, Func<string, bool>>();

        public bool[] KeyboardKeyState { get; } = new bool[Enum.GetValues<GlKeys>().Length];

        /// <summary>
        /// The name and type arguments are ignored in this stub, whereas the game uses them to list
        /// the hotkey in its controls settings.
        /// </summary>
        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type)
        {
            hotkeyKeys[hotkeyCode] = key;
        }

        public void SetHotKeyHandler(string hotkeyCode, Func<string, bool> handler)
        {
            hotkeyHandlers[hotkeyCode] = handler;
        }

        /// <summary>A key down while the key is already down is a key repeat, and fires the hotkeys
        /// again. Modifier keys don't keep a hotkey from firing.</summary>
        internal void Key(GlKeys key, bool down)
        {
            KeyboardKeyState[(int)key] = down;
            if (!down) return;
            foreach (var code in hotkeyKeys.Where(h => h.Value == key).Select(h => h.Key).ToList())
            {
                if (hotkeyHandlers.TryGetValue(code, out var handler)) handler(code);
            }
        }
    }

    public class ClientNetwork
    {
        private readonly Game game;
        private readonly ServerPlayer player;
        private readonly Dictionary<string, ClientChannel> channels = new Dictionary<string, ClientChannel>();

        internal ClientNetwork(Game game, ServerPlayer player)
        {
            this.game = game;
            this.player = player;
        }

        public IClientNetworkChannel RegisterChannel(string channelName)
        {
            return channels[channelName] = new ClientChannel(game, player, channelName);
        }

        internal ClientChannel Channel(string name) => channels.GetValueOrDefault(name);
    }

    public class ClientChannel : NetworkChannel, IClientNetworkChannel
    {
        private readonly ServerPlayer player;

        internal ClientChannel(Game game, ServerPlayer player, string name) : base(game, name)
        {
            this.player = player;
        }

        public IClientNetworkChannel RegisterMessageType<T>()
        {
            Register<T>();
            return this;
        }

        public IClientNetworkChannel SetMessageHandler<T>(Action<T> handler)
        {
            Handlers[typeof(T)] = handler;
            return this;
        }

        /// <summary>Goes to the server's channel of the same name.</summary>
        public void SendPacket<T>(T message)
        {
            var bytes = Encode(message);
            Game.Send(() => Game.Server.Network.Channel(Name)?.Receive<T>(player, bytes));
        }

        internal void Receive<T>(byte[] bytes)
        {
            if (Handlers.TryGetValue(typeof(T), out var handler)) ((Action<T>)handler)(Decode<T>(bytes));
        }
    }

    /// <summary>Timers run by the game clock, a frame at a time.</summary>
    public class ClientEvents
    {
        private class Timer
        {
            public Action<float> Handler;
            public int Interval;
            public long Due;
            public long Last;
        }

        private readonly Game game;
        private readonly List<Timer> timers = new List<Timer>();

        internal ClientEvents(Game game)
        {
            this.game = game;
        }

        /// <summary>
        /// Returns nothing in this stub, unlike the game, where this and RegisterCallback return an
        /// id for unregistering, so a timer here can't be removed.
        /// </summary>
        public void RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var now = game.ElapsedMilliseconds;
            timers.Add(new Timer { Handler = onGameTick, Interval = millisecondInterval, Due = now + initialDelayOffsetMs + millisecondInterval, Last = now });
        }

        public void RegisterCallback(Action<float> onDelayed, int millisecondDelay)
        {
            var now = game.ElapsedMilliseconds;
            timers.Add(new Timer { Handler = onDelayed, Due = now + millisecondDelay, Last = now });
        }

        /// <summary>A timer registered during a frame fires in a later frame at the earliest.</summary>
        internal void Tick()
        {
            var now = game.ElapsedMilliseconds;
            foreach (var timer in timers.Where(t => t.Due <= now).ToList())
            {
                if (timer.Interval > 0) timer.Due = now + timer.Interval;
                else timers.Remove(timer);
                var dt = (now - timer.Last) / 1000f;
                timer.Last = now;
                timer.Handler(dt);
            }
        }
    }

    public class ClientWorld
    {
        private readonly Game game;
        private readonly ServerPlayer self;
        private readonly Dictionary<ServerPlayer, ClientPlayer> seen = new Dictionary<ServerPlayer, ClientPlayer>();

        internal ClientWorld(Game game, ServerPlayer self)
        {
            this.game = game;
            this.self = self;
        }

        public IPlayer Player => Of(self);
        public IPlayer[] AllOnlinePlayers => game.Players.Select(Of).ToArray<IPlayer>();

        private ClientPlayer Of(ServerPlayer player)
        {
            return seen.TryGetValue(player, out var known) ? known : seen[player] = new ClientPlayer(game, self, player);
        }

        /// <summary>Selects the nearest player entity loaded on this client whose hitbox the segment
        /// crosses. The world is flat and empty, so no block is selected.</summary>
        public void RayTraceForSelection(Vec3d fromPos, Vec3d toPos, ref BlockSelection blockSelection,
            ref EntitySelection entitySelection, Func<BlockSelection, bool> bfilter = null, Func<Entity, bool> efilter = null)
        {
            blockSelection = null;
            entitySelection = null;
            var nearest = double.PositiveInfinity;
            // bfilter is never called here, since no block is tested.
            foreach (var entity in AllOnlinePlayers.Select(p => p.Entity).Where(e => e != null && (efilter == null || efilter(e))))
            {
                var hit = Hit(fromPos, toPos, entity.Pos);
                if (hit < nearest)
                {
                    nearest = hit;
                    entitySelection = new EntitySelection { Entity = entity };
                }
            }
        }

        /// <summary>Where the segment enters a player's 0.6 x 1.8 x 0.6 hitbox, as a fraction of its
        /// length; infinity when it misses, or starts inside (the looker's own box).</summary>
        private static double Hit(Vec3d from, Vec3d to, EntityPos pos)
        {
            double[] start = { from.X, from.Y, from.Z }, along = { to.X - from.X, to.Y - from.Y, to.Z - from.Z };
            double[] low = { pos.X - 0.3, pos.Y, pos.Z - 0.3 }, high = { pos.X + 0.3, pos.Y + 1.8, pos.Z + 0.3 };
            double enter = 0, leave = 1;
            var inside = true;
            for (var i = 0; i < 3; i++)
            {
                var outside = start[i] < low[i] || start[i] > high[i];
                inside &= !outside;
                if (along[i] == 0)
                {
                    if (outside) return double.PositiveInfinity;
                    continue;
                }
                double a = (low[i] - start[i]) / along[i], b = (high[i] - start[i]) / along[i];
                enter = Math.Max(enter, Math.Min(a, b));
                leave = Math.Min(leave, Math.Max(a, b));
            }
            return inside || enter > leave ? double.PositiveInfinity : enter;
        }
    }

    /// <summary>An online player as one client knows it, with that client's own copy of the entity.</summary>
    public class ClientPlayer : IPlayer
    {
        private readonly Game game;
        private readonly ServerPlayer viewer;
        private readonly ServerPlayer player;
        private EntityPlayer copy;

        internal ClientPlayer(Game game, ServerPlayer viewer, ServerPlayer player)
        {
            this.game = game;
            this.viewer = viewer;
            this.player = player;
        }

        public string PlayerUID => player.PlayerUID;
        public string PlayerName => player.PlayerName;

        /// <summary>Loaded while within view distance, with animations of its own; out of range it is
        /// dropped, and comes back as a new copy that runs nothing yet.</summary>
        public EntityPlayer Entity
        {
            get
            {
                if (Game.Distance(viewer.Entity.Pos, player.Entity.Pos) > Game.ViewDistance) return copy = null;
                if (copy != null) return copy;
                copy = new EntityPlayer(player.Entity.Pos);
                copy.AnimManager.Changed += (code, started) => game.OnAnimationChanged(viewer.PlayerName, PlayerName, code, started);
                return copy;
            }
        }
    }
}
