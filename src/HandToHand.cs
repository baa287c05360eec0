/*
 * Lets one player hand the held item to another while both hold R. The client polls the R key,
 * reports each change to the server and plays an arm pose, and pressing R while looking at another
 * player sends a transfer request. The server records who holds R and rebroadcasts each change so
 * clients can animate that player. It then checks cooldowns and the handshake before moving items
 * between inventories. All traffic goes through one channel as a message type string plus a JSON
 * body, and chat notices pass through a once-per-pair filter.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using ProtoBuf;

namespace HandToHandMod
{
    
    /// <summary>
    /// Settings read from and written to a JSON file on the server. The three string properties
    /// ending in Comment are serialized along with the flags, so the file carries its own
    /// explanations.
    /// </summary>
    public class HandToHandConfig
    {
        public string AllowGiveWithoutReceiverHoldingComment { get; set; } 
            = "If true, allows giving items without the receiver holding R.";
        public bool AllowGiveWithoutReceiverHolding { get; set; } = false;

        public string ShowLogsInChatComment { get; set; }
            = "If false, no log or notification messages will be shown in chat.";
        public bool ShowLogsInChat { get; set; } = true;

        public string DetailedLogOptionsComment { get; set; } 
            = "These options only apply if ShowLogsInChat is true. Each option toggles a specific log message.";
        /// <summary>
        /// Each Show flag guards one notification kind in the server handler and is only checked
        /// together with ShowLogsInChat; e.g. ShowNoSpace matters only when a transfer is attempted
        /// and fails.
        /// </summary>
        public bool ShowPairCooldownActive { get; set; } = true;
        public bool ShowCooldownActive { get; set; } = true;
        public bool ShowTargetNotFound { get; set; } = true;
        public bool ShowSenderNotHoldingR { get; set; } = true;
        public bool ShowTargetNotHoldingR { get; set; } = true;
        public bool ShowTransferSuccessReceived { get; set; } = true;
        public bool ShowNoSpace { get; set; } = true;
        public bool ShowNoTargetMessage { get; set; } = true;
    }

    
    /// <summary>
    /// Wire format for both directions: MessageType selects a handler branch, and JsonContent holds
    /// the payload, which each branch parses with JsonDocument and reads by property name.
    /// </summary>
    [ProtoContract]
    public class NetworkMessage
    {
        [ProtoMember(1)]
        public string MessageType { get; set; } = "";

        [ProtoMember(2)]
        public string JsonContent { get; set; } = "";
    }

    /// <summary>
    /// Overrides both start methods: client members rely on capi and clientChannel from
    /// StartClientSide, server members on serverApi and serverChannel from StartServerSide.
    /// </summary>
    public class HandToHandMod : ModSystem
    {
        
        /// <summary>
        /// Server-side record of the last R state each player reported, keyed by player UID; a
        /// missing entry counts as not holding.
        /// </summary>
        private Dictionary<string, bool> serverPlayersHoldingR = new Dictionary<string, bool>();

        /// <summary>
        /// Last notification key sent for each (sender, target) pair, read by TrySendMessageOnce to
        /// suppress repeats; entries are dropped together with a player's completed pairs when that
        /// player releases R.
        /// </summary>
        private Dictionary<(string, string), string> lastMessageForPair
            = new Dictionary<(string, string), string>();

        /// <summary>
        /// Pairs whose request already ended in a transfer or a failed transfer; while both still
        /// hold R, further requests for the pair are ignored, so one handshake does not keep
        /// repeating.
        /// </summary>
        private HashSet<(string, string)> completedTransferPairs
            = new HashSet<(string, string)>();

        /// <summary>
        /// Per-player flag that the no-target notice was already handled; reset to false on
        /// releasing R, so the notice appears at most once per hold.
        /// </summary>
        private Dictionary<string, bool> noTargetMessageSent = new Dictionary<string, bool>();

        private IClientNetworkChannel? clientChannel;
        private IServerNetworkChannel? serverChannel;

        /// <summary>
        /// Last R state seen by the 50 ms poll on this client; only a change from it sends a state
        /// message.
        /// </summary>
        private bool lastRState = false;
        /// <summary>
        /// Whether this client started the hold animation on its own entity, so start and stop each
        /// run once per press.
        /// </summary>
        private bool isAnimatingLocal = false;

        /// <summary>
        /// Client-side record of which player entities have the hold animation started, keyed by
        /// UID; shared by the local path, broadcast handling and the one-second reassert.
        /// </summary>
        private Dictionary<string, bool> clientPlayerAnimating = new Dictionary<string, bool>();
        /// <summary>
        /// Last broadcast R state per player UID as received by this client; ReassertAnimations
        /// walks it.
        /// </summary>
        private Dictionary<string, bool> clientIsHoldingR = new Dictionary<string, bool>();

        private HandToHandConfig modConfig = new HandToHandConfig();
        private string ConfigFilePath = "";

        private ICoreClientAPI? capi;
        private ICoreServerAPI? serverApi;

        
        /// <summary>
        /// Minimum gap in milliseconds between successful gives by one sender to anyone, compared
        /// against World.ElapsedMilliseconds.
        /// </summary>
        private const int GIVE_COOLDOWN_MS = 1000;

        /// <summary>
        /// Time of each sender's last successful give; written only after a transfer succeeds.
        /// </summary>
        private Dictionary<string, long> lastGiveTime = new Dictionary<string, long>();
        /// <summary>
        /// Time of the last successful transfer per ordered pair; both orders are written, so A
        /// giving to B also blocks B giving to A.
        /// </summary>
        private Dictionary<(string, string), long> lastPairTradeTime
            = new Dictionary<(string, string), long>();

        /// <summary>
        /// Extra attempts when a broadcast names a player whose entity is not yet found on this
        /// client; with 3 the attempt runs up to four times.
        /// </summary>
        private const int MAX_ANIM_RETRIES = 3;
        private const float RETRY_DELAY = 0.2f;

        /// <summary>
        /// Minimum gap in milliseconds within one pair in either direction; e.g. a success at 10000
        /// ms blocks the pair until 12000 ms, so a request at 11500 ms is rejected.
        /// </summary>
        private const int PAIR_TRADE_COOLDOWN_MS = 2000;

        /// <summary>
        /// Registers R as a hotkey, opens the client channel, and starts two tick listeners: a 50
        /// ms poll of the raw R key state and a 1000 ms animation reassert.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api ?? throw new ArgumentNullException(nameof(api));

            // The hotkey and the poll both watch R: the handler sends the transfer request, while
            // the poll tracks press and release for the hold state.
            capi.Input.RegisterHotKey(
                "handtohand",
                "Hand to Hand",
                GlKeys.R,
                HotkeyType.CharacterControls
            );

            // Returning true marks the key event as handled.
            capi.Input.SetHotKeyHandler(
                "handtohand",
                hotkey =>
                {
                    OnHandToHandKey(capi);
                    return true;
                }
            );

            // The channel name and message type must match the registration in StartServerSide for
            // packets to be delivered.
            clientChannel = capi.Network
                .RegisterChannel("handtohand")
                .RegisterMessageType<NetworkMessage>()
                .SetMessageHandler<NetworkMessage>(OnClientReceivePacket);

            // Reads the keyboard state directly so both press and release are seen; UpdateRState
            // acts only on changes.
            capi.Event.RegisterGameTickListener((dt) =>
            {
                bool rPressed = capi.Input.KeyboardKeyState[(int)GlKeys.R];
                UpdateRState(capi, rPressed);
            },
            50,
            0);

            // Once a second, restarts the pose for players still reported as holding R but not
            // marked as animating.
            capi.Event.RegisterGameTickListener((dt) =>
            {
                ReassertAnimations(dt);
            },
            1000,
            0);
        }

        /// <summary>
        /// Catches players whose broadcast arrived before their entity was found and whose retries
        /// ran out, since their clientIsHoldingR entry stays true with no animating flag. It only
        /// starts animations; stopping happens in the broadcast path.
        /// </summary>
        private void ReassertAnimations(float dt)
        {
            if (capi == null) return;

            foreach (var kvp in clientIsHoldingR)
            {
                string playerUID = kvp.Key;
                bool holding = kvp.Value;

                if (holding)
                {
                    // A missing entry counts as not animating.
                    if (!clientPlayerAnimating.TryGetValue(playerUID, out bool anim) || !anim)
                    {
                        // Looked up on every tick; if the entity is still missing, the flag stays
                        // unset and the next tick tries again.
                        var player = capi.World.AllOnlinePlayers
                            .FirstOrDefault(p => p.PlayerUID == playerUID);
                        var entity = player?.Entity;
                        if (entity != null)
                        {
                            StartHoldAnimation(entity);
                            clientPlayerAnimating[playerUID] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the config before registering the channel, so the first handled packet already
        /// sees the file settings.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            serverApi = api;

            
            // The file sits in the ModConfig data folder returned by GetOrCreateDataPath.
            ConfigFilePath = System.IO.Path.Combine(
                api.GetOrCreateDataPath("ModConfig"),
                "HandToHandConfig.json"
            );
            LoadConfig();

            serverChannel = api.Network
                .RegisterChannel("handtohand")
                .RegisterMessageType<NetworkMessage>()
                .SetMessageHandler<NetworkMessage>(HandleServerPacket);
        }

        /// <summary>
        /// Reads the JSON file into modConfig if it exists, and if it is absent writes the defaults
        /// so a file appears for editing. If reading or parsing throws, the exception is caught,
        /// the current defaults stay in use and the file is left as it is.
        /// </summary>
        private void LoadConfig()
        {
            if (!string.IsNullOrEmpty(ConfigFilePath) && System.IO.File.Exists(ConfigFilePath))
            {
                try
                {
                    string configData = System.IO.File.ReadAllText(ConfigFilePath);
                    // A file holding the JSON literal null yields the defaults through the
                    // fallback; properties missing from the file keep their initializer values.
                    modConfig = JsonSerializer.Deserialize<HandToHandConfig>(configData)
                                 ?? new HandToHandConfig();
                }
                catch (Exception)
                {
                }
            }
            else
            {
                SaveConfig();
            }
        }

        /// <summary>
        /// Writes modConfig as indented JSON, creating the folder first; any exception is caught
        /// and nothing is reported.
        /// </summary>
        private void SaveConfig()
        {
            if (string.IsNullOrEmpty(ConfigFilePath)) return;
            try
            {
                string json = JsonSerializer.Serialize(modConfig, new JsonSerializerOptions { WriteIndented = true });
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ConfigFilePath) ?? string.Empty);
                System.IO.File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Called every 50 ms with the raw key state and acts only on a change, so one press sends
        /// one message on press and one on release. It also starts or stops the local pose at once
        /// rather than waiting for the server broadcast.
        /// </summary>
        private void UpdateRState(ICoreClientAPI api, bool currentRState)
        {
            if (currentRState != lastRState)
            {
                lastRState = currentRState;

                // PlayerUID is included, but the server takes the sender from the connection
                // instead.
                var localState = new
                {
                    PlayerUID = api.World.Player.PlayerUID,
                    IsHoldingR = currentRState
                };
                string jsonState = JsonSerializer.Serialize(localState);
                SendClientMessage("HandToHandState", jsonState);

                var localEntity = api.World.Player?.Entity;
                if (localEntity != null)
                {
                    if (currentRState && !isAnimatingLocal)
                    {
                        StartHoldAnimation(localEntity);
                        isAnimatingLocal = true;
                        // Marking the local UID as animating lets a later broadcast for this
                        // player skip a second StartHoldAnimation.
                        clientPlayerAnimating[api.World.Player.PlayerUID] = true;
                    }
                    else if (!currentRState && isAnimatingLocal)
                    {
                        StopHoldAnimation(localEntity);
                        isAnimatingLocal = false;
                        clientPlayerAnimating[api.World.Player.PlayerUID] = false;
                    }
                }
            }
        }

        /// <summary>
        /// Handles R-state broadcasts from the server; any other message type is ignored.
        /// </summary>
        private void OnClientReceivePacket(NetworkMessage msg)
        {
            if (msg == null) return;
            if (string.IsNullOrWhiteSpace(msg.JsonContent)) return;

            if (msg.MessageType == "HandToHandAnimBroadcast")
            {
                using var doc = JsonDocument.Parse(msg.JsonContent);
                string playerUID = doc.RootElement.GetProperty("PlayerUID").GetString() ?? "";
                bool isHoldingR = doc.RootElement.GetProperty("IsHoldingR").GetBoolean();

                // Stored before animating so ReassertAnimations can still start the pose later if
                // the attempts below find no entity.
                clientIsHoldingR[playerUID] = isHoldingR;

                AttemptStartOrStopAnimationFromBroadcast(playerUID, isHoldingR, MAX_ANIM_RETRIES);
            }
            
        }

        /// <summary>
        /// Starts or stops the pose on the named player's entity, using clientPlayerAnimating to
        /// avoid starting twice or stopping one not running. If the entity is not found, it
        /// reschedules itself with retries minus one; e.g. starting from 3 it runs with 3, 2, 1 and
        /// 0, then gives up.
        /// </summary>
        private void AttemptStartOrStopAnimationFromBroadcast(string playerUID, bool isHoldingR, int retries)
        {
            if (capi == null) return;

            var onlinePlayer = capi.World.AllOnlinePlayers.FirstOrDefault(p => p.PlayerUID == playerUID);
            var targetEntity = onlinePlayer?.Entity;

            if (targetEntity == null)
            {
                if (retries > 0)
                {
                    // Registered with a 0 ms delay, so the retry runs on a later frame rather than
                    // inside this call.
                    capi.Event.RegisterCallback((dtCallback) =>
                    {
                        AttemptStartOrStopAnimationFromBroadcast(
                            playerUID,
                            isHoldingR,
                            retries - 1
                        );
                    }, 0);
                }
                return;
            }

            bool alreadyAnimating = clientPlayerAnimating.TryGetValue(playerUID, out bool anim) && anim;

            if (isHoldingR && !alreadyAnimating)
            {
                StartHoldAnimation(targetEntity);
                clientPlayerAnimating[playerUID] = true;
            }
            else if (!isHoldingR && alreadyAnimating)
            {
                StopHoldAnimation(targetEntity);
                clientPlayerAnimating[playerUID] = false;
            }
        }

        /// <summary>
        /// Casts a ray 4 blocks from the eyes along the view direction; if it hits another online
        /// player, asks the server to give to that player, otherwise reports no target. Holding
        /// left Ctrl asks for the whole stack instead of one item.
        /// </summary>
        private void OnHandToHandKey(ICoreClientAPI api)
        {
            bool ctrlPressed = api.Input.KeyboardKeyState[(int)GlKeys.ControlLeft];
            var player = api.World.Player;
            // Eye height is added to the feet position so the ray starts where the player looks
            // from; without LocalEyePos it starts at the feet.
            Vec3d pos = player.Entity.Pos.XYZ.Add(0, player.Entity.LocalEyePos?.Y ?? 0, 0);
            Vec3d look = pos.AheadCopy(4f, player.Entity.Pos.Pitch, player.Entity.Pos.Yaw);

            BlockSelection? blockSel = null;
            EntitySelection? entitySel = null;
            api.World.RayTraceForSelection(pos, look, ref blockSel, ref entitySel, null, null);

            // Only player entities count; hitting an animal or a block falls through to the
            // no-target message.
            if (entitySel?.Entity is EntityPlayer targetEntity)
            {
                var targetPlayer = api.World.AllOnlinePlayers
                    .FirstOrDefault(p => p.Entity == targetEntity);
                // The entity is mapped back to its player to get a UID, and the self check stops a
                // request to oneself.
                if (targetPlayer != null && targetPlayer.PlayerUID != player.PlayerUID)
                {
                    var requestData = new
                    {
                        PlayerUID = targetPlayer.PlayerUID,
                        CtrlPressed = ctrlPressed
                    };
                    string jsonReq = JsonSerializer.Serialize(requestData);
                    SendClientMessage("HandToHandRequest", jsonReq);
                    return;
                }
            }

            var noTargetData = new { PlayerUID = api.World.Player.PlayerUID };
            string jsonNoTarget = JsonSerializer.Serialize(noTargetData);
            SendClientMessage("HandToHandNoTarget", jsonNoTarget);
        }

        /// <summary>
        /// Server dispatcher for the three client message types. State updates record R and
        /// rebroadcast it; requests pass through cooldowns, a repeat guard and the handshake before
        /// a transfer; no-target reports give at most one notice per hold.
        /// </summary>
        private void HandleServerPacket(IServerPlayer fromPlayer, NetworkMessage msg)
        {
            if (msg == null) return;
            if (string.IsNullOrWhiteSpace(msg.JsonContent)) return;

            string pType = msg.MessageType;

            if (pType == "HandToHandState")
            {
                using var doc = JsonDocument.Parse(msg.JsonContent);
                // The sender comes from the connection, not from the JSON body.
                string playerUID = fromPlayer.PlayerUID;
                bool isHoldingR = doc.RootElement.GetProperty("IsHoldingR").GetBoolean();

                serverPlayersHoldingR[playerUID] = isHoldingR;

                // Releasing R ends the hold: completed pairs and their message memory for this
                // player are cleared, and the no-target notice is re-armed.
                if (!isHoldingR)
                {
                    ClearCompletedTransfersForPlayer(playerUID);
                    noTargetMessageSent[playerUID] = false;
                }
                else
                {
                    if (!noTargetMessageSent.ContainsKey(playerUID))
                    {
                        noTargetMessageSent[playerUID] = false;
                    }
                }

                var anim = new
                {
                    PlayerUID = playerUID,
                    IsHoldingR = isHoldingR
                };
                string animJson = JsonSerializer.Serialize(anim);
                var animMsg = new NetworkMessage
                {
                    MessageType = "HandToHandAnimBroadcast",
                    JsonContent = animJson
                };
                // Sent to every connected client, so each can animate this player.
                serverChannel?.BroadcastPacket(animMsg);
            }
            else if (pType == "HandToHandRequest")
            {
                using var doc = JsonDocument.Parse(msg.JsonContent);
                string targetUID = doc.RootElement.GetProperty("PlayerUID").GetString() ?? "";
                bool ctrlPressed = doc.RootElement.GetProperty("CtrlPressed").GetBoolean();

                // Ordered (sender, target); it keys the cooldowns, the repeat guard and the
                // message memory.
                string senderUID = fromPlayer.PlayerUID;
                (string playerA, string playerB) pairKey = (senderUID, targetUID);

                var targetPlayer = serverApi?.World.AllOnlinePlayers
                    .OfType<IServerPlayer>()
                    .FirstOrDefault(p => p.PlayerUID == targetUID);

                bool senderHoldingR = serverPlayersHoldingR.TryGetValue(senderUID, out bool senderHolds) && senderHolds;
                // An offline or unknown target counts as not holding R.
                bool targetHoldingR = targetPlayer != null 
                    && serverPlayersHoldingR.TryGetValue(targetUID, out bool targetHolds)
                    && targetHolds;

                // Pair-level cooldown
                long nowMs = serverApi.World.ElapsedMilliseconds;
                // Checks run in order: pair cooldown in both directions, the sender's cooldown,
                // the repeat guard, the target's presence, then the handshake; the first failing
                // check ends the request.
                if (lastPairTradeTime.TryGetValue(pairKey, out long prevPairMs))
                {
                    if (nowMs - prevPairMs < PAIR_TRADE_COOLDOWN_MS)
                    {
                        if (modConfig.ShowLogsInChat && modConfig.ShowPairCooldownActive)
                        {
                            TrySendMessageOnce(
                                fromPlayer,
                                pairKey,
                                "PairCooldownActive",
                                "You must wait a moment before transferring items to "
                                    + (targetPlayer?.PlayerName)
                                    + " again."
                            );
                        }
                        return;
                    }
                }

                // The reverse order is looked up as well; after a success both orders hold the
                // same time.
                var reversePairKey = (targetUID, senderUID);
                if (lastPairTradeTime.TryGetValue(reversePairKey, out long prevReversePairMs))
                {
                    if (nowMs - prevReversePairMs < PAIR_TRADE_COOLDOWN_MS)
                    {
                        if (modConfig.ShowLogsInChat && modConfig.ShowPairCooldownActive)
                        {
                            TrySendMessageOnce(
                                fromPlayer,
                                pairKey,
                                "PairCooldownActive",
                                "You must wait a moment before transferring items to "
                                    + (targetPlayer?.PlayerName)
                                    + " again."
                            );
                        }
                        return;
                    }
                }

                // Global sender cooldown
                if (lastGiveTime.TryGetValue(senderUID, out long lastMs))
                {
                    // E.g. a give at 5000 ms blocks this sender from giving to anyone until 6000
                    // ms.
                    if (nowMs - lastMs < GIVE_COOLDOWN_MS)
                    {
                        if (modConfig.ShowLogsInChat && modConfig.ShowCooldownActive)
                        {
                            TrySendMessageOnce(fromPlayer, pairKey, "CooldownActive",
                                "Wait a moment before giving another item.");
                        }
                        return;
                    }
                }

                // Silent: no message is sent, so keeping the handshake after a transfer or a
                // failed transfer does nothing until one side releases R.
                if (completedTransferPairs.Contains(pairKey) && senderHoldingR && targetHoldingR)
                {
                    return;
                }

                // Checked after the cooldowns, so a request within a cooldown gets the cooldown
                // message even when the target is gone.
                if (targetPlayer == null)
                {
                    if (modConfig.ShowLogsInChat && modConfig.ShowTargetNotFound)
                    {
                        TrySendMessageOnce(fromPlayer, pairKey, "TargetNotFound",
                            "Target player not found.");
                    }
                    return;
                }

                // If handshake is required:
                if (!modConfig.AllowGiveWithoutReceiverHolding)
                {
                    // With the handshake required, the sender is told when not holding R;
                    // otherwise the target is told someone is trying to give.
                    if (!senderHoldingR)
                    {
                        if (modConfig.ShowLogsInChat && modConfig.ShowSenderNotHoldingR)
                        {
                            TrySendMessageOnce(fromPlayer, pairKey, "SenderNotHoldingR",
                                "You must be holding R to give items.");
                        }
                        return;
                    }
                    else if (!targetHoldingR)
                    {
                        if (modConfig.ShowLogsInChat && modConfig.ShowTargetNotHoldingR)
                        {
                            // This notice goes to the target but is remembered under the sender's
                            // pair key.
                            TrySendMessageOnce(targetPlayer, pairKey, "TargetNotHoldingR",
                                fromPlayer.PlayerName + " is trying to give you something.");
                        }
                        return;
                    }
                }
                else
                {
                    // If handshake is not required, we only check the sender
                    if (!senderHoldingR)
                    {
                        if (modConfig.ShowLogsInChat && modConfig.ShowSenderNotHoldingR)
                        {
                            TrySendMessageOnce(fromPlayer, pairKey, "SenderNotHoldingR",
                                "You must be holding R to give items.");
                        }
                        return;
                    }
                    // Skip the target check entirely
                }

                // Reached only after every check above has passed.
                bool success = TryTransferItem(fromPlayer, targetPlayer, ctrlPressed);
                if (success)
                {
                    if (modConfig.ShowLogsInChat && modConfig.ShowTransferSuccessReceived)
                    {
                        TrySendMessageOnce(targetPlayer, pairKey, "TransferSuccessReceived",
                            "You received an item from " + fromPlayer.PlayerName + ".");
                    }

                    // Recorded so the repeat guard stops further gives while both keep holding R.
                    completedTransferPairs.Add(pairKey);
                    lastGiveTime[senderUID] = serverApi.World.ElapsedMilliseconds;

                    long currentMs = serverApi.World.ElapsedMilliseconds;
                    // Both orders get the same time, which makes the pair cooldown symmetric.
                    lastPairTradeTime[pairKey] = currentMs;
                    lastPairTradeTime[(targetUID, senderUID)] = currentMs;
                }
                else
                {
                    if (modConfig.ShowLogsInChat && modConfig.ShowNoSpace)
                    {
                        TrySendMessageOnce(
                            fromPlayer,
                            pairKey,
                            "NoSpace",
                            targetPlayer.PlayerName + " has no free inventory space."
                        );
                    }
                    // The failure is recorded too, so it is reported once and not retried while
                    // both hold R; the cooldown times are not updated.
                    completedTransferPairs.Add(pairKey);
                }
            }
            else if (pType == "HandToHandNoTarget")
            {
                string playerUID = fromPlayer.PlayerUID;

                // A missing entry counts as not yet sent.
                if (!noTargetMessageSent.TryGetValue(playerUID, out bool sent) || !sent)
                {
                    if (modConfig.ShowLogsInChat && modConfig.ShowNoTargetMessage)
                    {
                        var senderPlayer = serverApi?.World.AllOnlinePlayers
                            .OfType<IServerPlayer>()
                            .FirstOrDefault(p => p.PlayerUID == playerUID);

                        senderPlayer?.SendMessage(
                            GlobalConstants.GeneralChatGroup,
                            "Who are you trying to give this to?",
                            EnumChatType.Notification
                        );
                    }
                    // Set even when the notice is switched off in config, so the flag tracks
                    // attempts rather than messages.
                    noTargetMessageSent[playerUID] = true;
                }
            }
        }

        /// <summary>
        /// Moves one item, or with Ctrl the whole stack, from the sender's active hotbar slot into
        /// the receiver's inventory. Returns false when the slot is empty or the receiver refuses
        /// the stack.
        /// </summary>
        private bool TryTransferItem(IServerPlayer fromPlayer, IServerPlayer targetPlayer, bool ctrlPressed)
        {
            var fromSlot = fromPlayer.InventoryManager.ActiveHotbarSlot;

            if (fromSlot.Empty)
            {
                return false; // Nothing to give
            }

            // E.g. Ctrl with a stack of 12 moves 12; without Ctrl, or with a stack of 1, it moves
            // 1.
            int transferAmount = 1;
            if (ctrlPressed && fromSlot.StackSize > 1)
            {
                transferAmount = fromSlot.StackSize;
            }

            // TakeOut removes the items from the slot before the give is tried, so the slot has to
            // be restored on failure.
            var takenStack = fromSlot.TakeOut(transferAmount);

            // If the receiver cannot take the stack, the taken items are put back into the
            // sender's slot, onto what stayed there, and the transfer counts as failed.
            if (!targetPlayer.InventoryManager.TryGiveItemstack(takenStack, false))
            {
                // Assigning the stack back is needed when Ctrl emptied the slot, since there is
                // then no stack left to add a count to.
                if (fromSlot.Empty) fromSlot.Itemstack = takenStack;
                else fromSlot.Itemstack.StackSize += takenStack.StackSize;
                // MarkDirty flags the slot as changed so the change is synced.
                fromSlot.MarkDirty();
                return false;
            }

            fromSlot.MarkDirty();
            return true;
        }

        /// <summary>
        /// Sends a chat notice unless the same message key was the last one sent for this pair.
        /// E.g. repeated cooldown hits send CooldownActive once, and a different key such as
        /// SenderNotHoldingR sends again and becomes the new last key. The memory is per pair, not
        /// per recipient.
        /// </summary>
        private void TrySendMessageOnce(
            IServerPlayer player,
            (string, string) pairKey,
            string messageKey,
            string messageText)
        {
            if (!modConfig.ShowLogsInChat) return;

            if (!lastMessageForPair.TryGetValue(pairKey, out string? lastKey)
                || lastKey != messageKey)
            {
                player.SendMessage(
                    GlobalConstants.GeneralChatGroup,
                    messageText,
                    EnumChatType.Notification
                );
                lastMessageForPair[pairKey] = messageKey;
            }
        }

        /// <summary>
        /// Removes every completed pair with the player on either side, and the message memory
        /// under those same keys.
        /// </summary>
        private void ClearCompletedTransfersForPlayer(string playerUID)
        {
            // Copied to a list first because removing from the HashSet while enumerating it would
            // throw.
            var keysToRemove = completedTransferPairs
                .Where(k => k.Item1 == playerUID || k.Item2 == playerUID)
                .ToList();
            foreach (var k in keysToRemove)
            {
                completedTransferPairs.Remove(k);
                lastMessageForPair.Remove(k);
            }
        }

        /// <summary>
        /// Client-side helper; on the server capi stays null, so it does nothing there.
        /// </summary>
        private void SendClientMessage(string messageType, string jsonContent)
        {
            if (capi == null) return;
            var msg = new NetworkMessage
            {
                MessageType = messageType,
                JsonContent = jsonContent
            };
            clientChannel?.SendPacket(msg);
        }

        /// <summary>
        /// Plays interactstaticlong with high weights on both arms and the item anchor and averaged
        /// blending on the feet; the code must stay equal to the one StopHoldAnimation stops.
        /// </summary>
        private void StartHoldAnimation(Entity entity)
        {
            var animation = new AnimationMetaData
            {
                Animation = "interactstaticlong",
                Code = "interactstaticlong",
                EaseInSpeed = 7f,
                EaseOutSpeed = 7f,
                Weight = 10f,
                BlendMode = EnumAnimationBlendMode.AddAverage,
                ElementWeight = new Dictionary<string, float>
                {
                    { "UpperArmR", 200f },
                    { "LowerArmR", 200f },
                    { "UpperArmL", 200f },
                    { "LowerArmL", 200f },
                    { "ItemAnchor", 40f }
                },
                ElementBlendMode = new Dictionary<string, EnumAnimationBlendMode>
                {
                    { "UpperArmR", EnumAnimationBlendMode.AddAverage },
                    { "LowerArmR", EnumAnimationBlendMode.AddAverage },
                    { "UpperArmL", EnumAnimationBlendMode.AddAverage },
                    { "LowerArmL", EnumAnimationBlendMode.AddAverage },
                    { "UpperFootR", EnumAnimationBlendMode.Average },
                    { "UpperFootL", EnumAnimationBlendMode.Average },
                    { "LowerFootR", EnumAnimationBlendMode.Average },
                    { "LowerFootL", EnumAnimationBlendMode.Average },
                    { "ItemAnchor", EnumAnimationBlendMode.AddAverage }
                }
            };

            entity.AnimManager.StartAnimation(animation.Init());
        }

        /// <summary>
        /// Stops by animation code, so this string must match the Code set in StartHoldAnimation.
        /// </summary>
        private void StopHoldAnimation(Entity entity)
        {
            entity.AnimManager.StopAnimation("interactstaticlong");
        }
    }
}
