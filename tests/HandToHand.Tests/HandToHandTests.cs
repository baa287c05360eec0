using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GameStandIn;
using HandToHandMod;
using Vintagestory.API.Client;
using Xunit;

namespace HandToHand.Tests
{
    /// <summary>Drives the real mod through the stand-in game, as the example does.</summary>
    public class HandToHandTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own folder and config.
        /// </summary>
        private readonly string data = Directory.CreateTempSubdirectory().FullName;
        private readonly List<string> chat = new List<string>();
        private Game game = null!;

        private string ConfigPath => Path.Combine(data, "ModConfig", "HandToHandConfig.json");

        /// <summary>
        /// A config written here is in place before the Game constructor starts the mod's server
        /// side; with null no file is written, and the mod then writes its defaults.
        /// </summary>
        private void Start(string? config = null)
        {
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                File.WriteAllText(ConfigPath, config);
            }
            game = new Game(data, typeof(HandToHandMod.HandToHandMod));
            game.Chat += (name, text) => chat.Add(name + "> " + text);
        }

        /// <summary>alice holds 5 flint and faces bob, 2 blocks away.</summary>
        private void Pair(string? config = null)
        {
            Start(config);
            game.Join("alice", 0, 0);
            game.Join("bob", 2, 0);
            game.Give("alice", "flint", 5);
            // With alice at 0,0 and bob at 2,0, her yaw becomes atan2(2, 0), a quarter turn
            // towards +X, at level pitch.
            game.Look("alice", "bob");
        }

        /// <summary>R goes down, or repeats while it is held.</summary>
        private void Press(string name)
        {
            game.KeyDown(name, GlKeys.R);
            game.Run(200);
        }

        private void Release(string name)
        {
            game.KeyUp(name, GlKeys.R);
            game.Run(200);
        }

        /// <summary>
        /// Sums over all hotbar slots, so a stack split across slots still counts whole.
        /// </summary>
        private int Count(string name, string item) => game.Player(name).InventoryManager.Hotbar
            .Where(s => !s.Empty && s.Itemstack.Code == item).Sum(s => s.StackSize);

        /// <summary>
        /// Exact matches are counted, so a test can tell a message sent once from one sent again.
        /// </summary>
        private int Said(string line) => chat.Count(l => l == line);

        /// <summary>
        /// Asks the viewer's client, not the server; the holder's Entity is null there while out of
        /// view, and == true turns that null into false.
        /// </summary>
        private bool Shows(string viewer, string holder) => game.Client(viewer).World.AllOnlinePlayers
            .First(p => p.PlayerName == holder).Entity?.AnimManager.Running.ContainsKey("interactstaticlong") == true;

        public void Dispose() => Directory.Delete(data, true);

        [Fact]
        public void HandshakeGiveMovesOneItem()
        {
            Pair();
            Press("bob");
            // alice presses twice while bob holds R, yet only one flint moves, because a pair that
            // has traded is not served again during the same holds.
            Press("alice");
            Press("alice");
            Assert.Equal(4, Count("alice", "flint"));
            Assert.Equal(1, Count("bob", "flint"));
            Assert.Equal(1, Said("bob> You received an item from alice."));
        }

        [Fact]
        public void CtrlMovesWholeStack()
        {
            Pair();
            Press("bob");
            // Ctrl stays down across both of alice's presses, so all 5 flint move at once.
            game.KeyDown("alice", GlKeys.ControlLeft);
            Press("alice");
            Press("alice");
            Assert.Equal(0, Count("alice", "flint"));
            Assert.Equal(5, Count("bob", "flint"));
        }

        [Fact]
        public void HoldAnimationShowsOnEveryClient()
        {
            Pair();
            Press("alice");
            Assert.True(Shows("alice", "alice") && Shows("bob", "alice"));
            // Only alice pressed, so no client shows bob's entity in the animation.
            Assert.False(Shows("alice", "bob") || Shows("bob", "bob"));
            Release("alice");
            Assert.False(Shows("alice", "alice") || Shows("bob", "alice"));
        }

        [Fact]
        public void NoTargetIsToldOncePerHold()
        {
            Start();
            game.Join("alice", 0, 0);
            // At 4.5 blocks bob is out of reach even once alice faces him, so both holds find no
            // target; the refusal comes once per hold, not once per press.
            game.Join("bob", 4.5, 0);
            Press("alice");
            Press("alice");
            Release("alice");
            game.Look("alice", "bob");
            Press("alice");
            Press("alice");
            Assert.Equal(2, Said("alice> Who are you trying to give this to?"));
            Assert.Equal(2, chat.Count);
        }

        [Fact]
        public void FirstStartWritesDefaultConfig()
        {
            Start();
            var written = JsonSerializer.Deserialize<HandToHandConfig>(File.ReadAllText(ConfigPath));
            // Comparing serialized JSON checks every public property against a fresh
            // HandToHandConfig without naming them.
            Assert.Equal(JsonSerializer.Serialize(new HandToHandConfig()), JsonSerializer.Serialize(written));
        }

        [Fact]
        public void ConfigAllowsGiveWithoutReceiverHolding()
        {
            Pair("{\"AllowGiveWithoutReceiverHolding\": true}");
            // bob never presses, yet one flint moves, because this option drops the need for the
            // receiver to hold R.
            Press("alice");
            Press("alice");
            Assert.Equal(1, Count("bob", "flint"));
        }

        [Fact]
        public void ConfigWithoutChatLogsTellsNobody()
        {
            Pair("{\"ShowLogsInChat\": false}");
            // The refusal goes unsaid, and nothing moves because bob never holds R.
            Press("alice");
            Press("alice");
            Assert.Empty(chat);
            Assert.Equal(5, Count("alice", "flint"));
        }

        [Fact]
        public void UnparsableConfigKeepsDefaultsAndFile()
        {
            // The trailing comma makes the JSON unreadable; no flint moves, as with the defaults,
            // and the file is left exactly as written.
            const string broken = "{\"AllowGiveWithoutReceiverHolding\": true,";
            Pair(broken);
            Press("alice");
            Press("alice");
            Assert.Equal(0, Count("bob", "flint"));
            Assert.Equal(broken, File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void NotHoldingRefusalsGoToWhoMustHoldAndAreNotRepeated()
        {
            Pair();
            Press("alice");
            // With bob not holding R, alice's first press tells only alice.
            Assert.Equal(new[] { "alice> You must be holding R to give items." }, chat);
            Press("alice");
            Press("alice");
            Assert.Equal(1, Said("bob> alice is trying to give you something."));
            Release("alice");
            Press("alice");
            Press("alice");
            // Releasing and pressing again starts a new hold, which tells bob again, so bob hears
            // once per hold.
            Assert.Equal(2, Said("bob> alice is trying to give you something."));
            Assert.Equal(5, Count("alice", "flint"));
        }

        [Fact]
        public void NoRoomMovesNothing()
        {
            Pair();
            // 640 stone fills all ten hotbar slots at 64 each, leaving bob no room for even one
            // flint.
            game.Give("bob", "stone", 640);
            Press("bob");
            Press("alice");
            Press("alice");
            Assert.Equal(5, Count("alice", "flint"));
            Release("alice");
            game.KeyDown("alice", GlKeys.ControlLeft);
            Press("alice");
            Press("alice");
            Assert.Equal(5, Count("alice", "flint"));
            Assert.Equal(640, Count("bob", "stone"));
            // The single give and the Ctrl give are each refused with their own message, and
            // neither moves anything.
            Assert.Equal(2, Said("alice> bob has no free inventory space."));
        }

        [Fact]
        public void CooldownsRefusePairBothWaysAndGiverTowardOthers()
        {
            Pair();
            game.Join("carol", 0, 2);
            Press("bob");
            Press("carol");
            Press("alice");
            Press("alice");
            game.Look("alice", "carol");
            // After alice's give to bob, carol holds R right in front of alice, but alice is still
            // refused, so the giver's wait applies to everyone.
            Press("alice");
            Assert.Equal(1, Said("alice> Wait a moment before giving another item."));
            game.Look("bob", "alice");
            // bob giving back to alice is refused as well, by the pair's wait in the other
            // direction.
            Press("bob");
            Assert.Equal(1, Said("bob> You must wait a moment before transferring items to alice again."));
            game.Look("alice", "bob");
            Release("alice");
            Press("alice");
            Assert.Equal(1, Said("alice> You must wait a moment before transferring items to bob again."));
            // Only the first give succeeded.
            Assert.Equal((4, 1, 0), (Count("alice", "flint"), Count("bob", "flint"), Count("carol", "flint")));
        }

        [Fact]
        public void PairThatTradedStaysBlockedUntilEitherLetsGo()
        {
            Pair();
            Press("bob");
            Press("alice");
            Press("alice");
            game.Run(2500);
            // Even after 2500 ms alice's press moves nothing while both keep holding R; once bob
            // lets go and presses again, a second flint moves.
            Press("alice");
            Assert.Equal(1, Count("bob", "flint"));
            Release("bob");
            Press("bob");
            Press("alice");
            Assert.Equal(2, Count("bob", "flint"));
            Assert.Equal(2, Said("bob> You received an item from alice."));
        }

        [Fact]
        public void HolderOutOfViewIsShownOnceInRange()
        {
            Start();
            game.Join("alice", 0, 0);
            // 200 blocks is beyond the 128-block view distance, so alice's client has no entity
            // for bob until he moves within 2 blocks; his hold animation appears on her client
            // within the next 1100 ms.
            game.Join("bob", 200, 0);
            Press("bob");
            game.Run(1000);
            Assert.False(Shows("alice", "bob"));
            game.Move("bob", 2, 0);
            game.Run(1100);
            Assert.True(Shows("alice", "bob"));
        }
    }
}
