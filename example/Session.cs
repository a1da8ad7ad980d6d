// The host's part, and no more: boots the plugin as BepInEx's chainloader does, builds the round
// the game would (players, an enemy, a wall, the HUD, one pair of glasses per player from the
// shop), and plays the local player's commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace VelleVo.Example
{
    /// <summary>
    /// Owns one round. The constructor starts networking and builds the players, the HUD, the
    /// enemy, the wall and the glasses. Run, Frame and Wait then advance that round, and Dispose
    /// releases the pressed input and shuts the network down. Boot's objects outlive the round;
    /// everything else is replaced by the next Session's Single-mode scene load.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>The example's own message: the player roster, and who holds which glasses,
        /// which the game itself would sync.</summary>
        const string RoundMessage = "example.round";
        /// <summary>
        /// The first byte of every RoundMessage payload. ReceivedRound reads any kind other than
        /// RosterKind as an item record.
        /// </summary>
        const byte RosterKind = 1, ItemKind = 2;
        /// <summary>
        /// Written as the holder when no player holds a pair. ReceivedRound maps any holder id of 4
        /// or more, this one included, to no player.
        /// </summary>
        const ulong Nobody = ulong.MaxValue;

        /// <summary>
        /// Set once by Boot and kept for the whole process, across sessions.
        /// </summary>
        public static LaserGlassesPlugin Plugin { get; private set; }
        /// <summary>
        /// The ActivateItem action on the persistent input settings. Run presses and releases it.
        /// The constructor and Dispose reset it to unpressed, so a press never carries into the
        /// next round.
        /// </summary>
        static InputAction _use;

        public readonly NetworkManager Net;
        /// <summary>
        /// Four slots indexed by client id. Player i is built at x = 2i, and LocalGlasses indexes
        /// by actualClientId, so the local client id must be below 4.
        /// </summary>
        public readonly PlayerControllerB[] Players = new PlayerControllerB[4];
        /// <summary>
        /// Glasses[i] is spawned in front of Players[i]. Array.IndexOf over this array is the item
        /// index sent in RoundMessage.
        /// </summary>
        public readonly LaserGlassesItem[] Glasses = new LaserGlassesItem[4];
        public readonly EnemyAI Enemy;
        public readonly HUDManager Hud;
        public PlayerControllerB Local { get; }
        public LaserGlassesItem LocalGlasses => Glasses[Local.actualClientId];
        /// <summary>
        /// When true, Frame and Wait sleep to keep roughly 60 frames per second of wall-clock time.
        /// When false, frames run back to back.
        /// </summary>
        public bool RealTime;
        readonly TextWriter _out;
        /// <summary>
        /// Heading in degrees, summed over every turn command. The rotation is set from it
        /// absolutely, so turn 90 twice gives 180 about the y axis only.
        /// </summary>
        float _yaw;
        /// <summary>
        /// How many AudioSource.Started entries Status has already reported, so each status lists
        /// only the sounds started since the previous one.
        /// </summary>
        int _soundsSeen;

        /// <summary>Once a process, as BepInEx does: the manager object gets the plugin (Awake,
        /// OnEnable; Start in the first frame); the game's input settings outlive rounds.</summary>
        public static void Boot()
        {
            // Makes Boot callable any number of times; every Session constructor calls it again.
            if (Plugin != null) return;
            var manager = new GameObject("BepInEx_Manager");
            // Keeps these objects through the Single-mode scene load that each new Session
            // performs.
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<LaserGlassesPlugin>();
            var settings = new GameObject("IngamePlayerSettings");
            Object.DontDestroyOnLoad(settings);
            var input = settings.AddComponent<PlayerInput>();
            input.actions = ScriptableObject.CreateInstance<InputActionAsset>();
            _use = new InputAction("ActivateItem");
            input.actions.AddAction(_use);
            settings.AddComponent<IngamePlayerSettings>().playerInput = input;
            Engine.Frame();
        }

        /// <summary>A new round: a host (with a port, clients may join), or a client of the host
        /// on this machine at connectPort.</summary>
        public Session(TextWriter output, int? port = null, int? connectPort = null)
        {
            _out = output;
            Boot();
            // Single mode unloads the previous round's objects; only the DontDestroyOnLoad objects
            // from Boot survive.
            SceneManager.LoadScene("Round", LoadSceneMode.Single);
            // Clears any press left over from a previous session before the new round sees input.
            _use.SetPressed(false);
            Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Net.SetSingleton();
            if (connectPort != null) Net.StartClient(connectPort.Value);
            else if (port != null) Net.StartHost(port.Value);
            else Net.StartHost();
            // Both host and clients handle RoundMessage. Only the server also watches connections,
            // to send rosters and item states to newcomers.
            Net.CustomMessagingManager.RegisterNamedMessageHandler(RoundMessage, ReceivedRound);
            if (Net.IsServer) Net.OnClientConnectedCallback += ClientConnected;

            var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            var network = round.gameObject.AddComponent<GameNetworkManager>();
            // All four players are built whatever the number of connected clients;
            // isPlayerControlled tells which slots are occupied.
            for (int i = 0; i < Players.Length; i++) Players[i] = BuildPlayer(i);
            // The local player is the slot whose index equals this machine's client id; the host
            // has id 0.
            Local = Players[Net.LocalClientId];
            round.allPlayerScripts = Players; round.localPlayerController = Local; network.localPlayerController = Local;
            Hud = new GameObject("HUD").AddComponent<HUDManager>();
            // Four hand-slot icons, matching the four ItemSlots, plus the utility-slot icon.
            // Status prints them in this order.
            Hud.itemSlotIcons = Enumerable.Range(0, 4).Select(i => Child(Hud.transform, "Slot" + i).AddComponent<UnityEngine.UI.Image>()).ToArray();
            Hud.itemOnlySlotIcon = Child(Hud.transform, "UtilitySlot").AddComponent<UnityEngine.UI.Image>();

            var enemy = new GameObject("Enemy");
            // The enemy stands 8 m ahead of the player row on +z, so a player facing forward looks
            // at it.
            enemy.transform.position = new Vector3(0, 0, 8);
            Box(enemy, new Vector3(1, 2, 1), new Vector3(0, 1, 0));
            enemy.AddComponent<NetworkObject>().Spawn();
            Enemy = enemy.AddComponent<EnemyAI>();
            Enemy.enemyHP = 5;
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(3, 0, 15);
            // The collider centre is (3, 2, 15.25) in world space, so the wall spans x from -12 to
            // 18, y from 0 to 4 and z from 15 to 15.5. It lies behind the enemy across the whole
            // row of players.
            Box(wall, new Vector3(30, 4, .5f), new Vector3(0, 2, .25f));

            // First throws if the plugin registered no shop item with this name during Boot, so
            // Boot must have run the plugin's registration first.
            Items.ShopItem shop = Items.shopItems.First(s => s.item.itemName == "Laser Glasses");
            for (int i = 0; i < Glasses.Length; i++)
            {
                GameObject pair = Object.Instantiate(shop.item.spawnPrefab);
                // Each pair is placed 0.7 m in front of the player with the same index.
                pair.transform.position = Ground(Players[i]);
                pair.GetComponent<NetworkObject>().Spawn();
                Glasses[i] = pair.GetComponent<LaserGlassesItem>();
            }
            Engine.Frame();
        }

        static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        static void Box(GameObject go, Vector3 size, Vector3 center)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size; box.center = center;
        }

        /// <summary>
        /// A point 0.7 m ahead along the player's facing. For player 2 at yaw 0, the player is at
        /// (4, 0, 0), giving (4, 0, 0.7).
        /// </summary>
        static Vector3 Ground(PlayerControllerB p) => p.transform.position + p.transform.forward * .7f;

        /// <summary>A player slot in the row at x = 0, 2, 4, 6 facing +z: body, head bone chain,
        /// animator with reelingUp, gameplay camera at 1.6 m (enabled for the local player).</summary>
        PlayerControllerB BuildPlayer(int i)
        {
            var go = new GameObject("Player " + i);
            go.transform.position = new Vector3(2 * i, 0, 0);
            Box(go, new Vector3(.8f, 2, .8f), new Vector3(0, 1, 0));
            // Client i owns player i's network object.
            go.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)i);
            var p = go.AddComponent<PlayerControllerB>();
            p.playerUsername = "Player " + i;
            p.actualClientId = (ulong)i;
            // Only clients already connected count as controlled here; ClientConnected and roster
            // messages mark later joins.
            p.isPlayerControlled = Net.ConnectedClientsIds.Contains((ulong)i);
            Transform bone = Child(go.transform, "ScavengerModel").transform;
            var skin = bone.gameObject.AddComponent<SkinnedMeshRenderer>();
            var bones = new System.Collections.Generic.List<Transform>();
            // Builds a chain, each bone a child of the previous one. metarig sits at 0, spine 0.95
            // m above it, and each later bone 0.15 m higher. spine.004 therefore ends 0.95 + 4 ×
            // 0.15 = 1.55 m above the player's origin.
            foreach (string name in new[] { "metarig", "spine", "spine.001", "spine.002", "spine.003", "spine.004" })
            {
                bone = Child(bone, name).transform;
                bone.localPosition = new Vector3(0, name == "spine" ? .95f : name == "metarig" ? 0 : .15f, 0);
                bones.Add(bone);
            }
            skin.bones = bones.ToArray();
            p.thisPlayerModel = skin;
            p.playerBodyAnimator = go.AddComponent<Animator>();
            // Declares reelingUp so that GetBool on it, as Status does, has a parameter to read.
            p.playerBodyAnimator.parameters = new[] { new AnimatorControllerParameter { name = "reelingUp", type = AnimatorControllerParameterType.Bool } };
            GameObject eye = Child(go.transform, "PlayerCamera");
            eye.transform.localPosition = new Vector3(0, 1.6f, 0);
            p.gameplayCamera = eye.AddComponent<Camera>();
            // Only the local player's camera is enabled and tagged MainCamera; the other players'
            // cameras stay off.
            p.gameplayCamera.enabled = (ulong)i == Net.LocalClientId;
            if (p.gameplayCamera.enabled) eye.tag = "MainCamera";
            eye.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
            p.quickMenuManager = go.AddComponent<QuickMenuManager>();
            return p;
        }

        /// <summary>Runs one command line; false once the session should end.</summary>
        public bool Run(string line)
        {
            // Splits on spaces and drops empty pieces, so "  turn   90 " gives ["turn", "90"].
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A blank line is not echoed and runs no frame.
            if (words.Length == 0) return true;
            _out.WriteLine("> " + line.Trim());
            // Each player only ever handles the pair with its own index.
            LaserGlassesItem glasses = LocalGlasses;
            switch (words[0])
            {
                case "quit": return false;
                case "wait":
                    float seconds = 1f;
                    // Without an argument, wait lasts 1 second. Parsing uses the invariant
                    // culture, so "1.5" works in any locale and "1,000" reads as 1000. Returning
                    // here skips the extra frame at the end of Run.
                    if (words.Length > 1 && !float.TryParse(words[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out seconds)) { _out.WriteLine("usage: wait SECONDS"); return true; }
                    Wait(seconds); return true;
                case "status": Status(); return true;
                case "grab":
                    // break rather than return, so a frame still runs after the message.
                    if (glasses.isHeld) { _out.WriteLine("already held"); break; }
                    // The glasses go into slot 0, which becomes the current slot. isHeld and
                    // playerHeldBy are set before EquipItem is called.
                    Local.ItemSlots[0] = glasses; Local.currentItemSlot = 0;
                    glasses.playerHeldBy = Local; glasses.isHeld = true;
                    Local.currentlyHeldObjectServer = glasses;
                    Hud.itemSlotIcons[0].sprite = glasses.itemProperties.itemIcon;
                    glasses.GetComponent<AudioSource>().PlayOneShot(glasses.itemProperties.grabSFX);
                    glasses.EquipItem();
                    // Tells the other machines, directly from the host or through the host from a
                    // client.
                    SyncItem(glasses);
                    break;
                case "press":
                case "release":
                    bool down = words[0] == "press";
                    _use.SetPressed(down);
                    // The input action changes even when nothing is held or the player is dead.
                    // ItemActivate gets the same flag for both used and buttonDown.
                    if (Local.currentlyHeldObjectServer != null && !Local.isPlayerDead) Local.currentlyHeldObjectServer.ItemActivate(down, down);
                    break;
                case "pocket":
                    if (Local.currentlyHeldObjectServer != glasses) { _out.WriteLine("not in hand"); break; }
                    glasses.PocketItem();
                    // ItemSlots[0] still holds the glasses; only the current slot moves to 1. A
                    // later grab sets it back to 0.
                    Local.currentlyHeldObjectServer = null; Local.currentItemSlot = 1;
                    glasses.GetComponent<AudioSource>().PlayOneShot(glasses.itemProperties.pocketSFX);
                    SyncItem(glasses);
                    break;
                case "drop":
                    if (Local.currentlyHeldObjectServer != glasses) { _out.WriteLine("not in hand"); break; }
                    // DiscardItem clears isHeld, isPocketed and playerHeldBy before the slot and
                    // the HUD icon are emptied.
                    glasses.DiscardItem();
                    Local.ItemSlots[0] = null; Local.currentlyHeldObjectServer = null;
                    Hud.itemSlotIcons[0].sprite = null;
                    glasses.transform.position = Ground(Local);
                    glasses.GetComponent<AudioSource>().PlayOneShot(glasses.itemProperties.dropSFX);
                    SyncItem(glasses);
                    break;
                case "turn":
                    if (words.Length < 2 || !float.TryParse(words[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float degrees)) { _out.WriteLine("usage: turn DEGREES"); return true; }
                    _yaw += degrees;
                    Local.transform.rotation = Quaternion.Euler(0, _yaw, 0);
                    break;
                case "scene":
                    // Additive loading keeps the round's objects; the default scene name is
                    // "Level".
                    SceneManager.LoadScene(words.Length > 1 ? words[1] : "Level", LoadSceneMode.Additive);
                    break;
                // Unknown commands return without running a frame.
                default: _out.WriteLine("unknown command: " + words[0]); return true;
            }
            // Every handled command, including the rejected grab, pocket and drop cases, runs one
            // frame so its effects show.
            Frame();
            return true;
        }

        public void Frame()
        {
            Engine.Frame();
            // A fixed 16 ms sleep, not counting the frame's own time, so real-time pacing is at
            // most about 60 frames per second.
            if (RealTime) Thread.Sleep(16);
        }

        /// <summary>Frames at 60 per second.</summary>
        public void Wait(float seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Rounded to whole frames: 0.5 s gives 30 frames, 0.008 s gives 0.48, which rounds to
            // 0 frames, and a negative value runs none.
            int frames = (int)Math.Round(seconds * 60);
            for (int i = 1; i <= frames; i++)
            {
                Engine.Frame();
                // Frame i is due at i × 1000 / 60 ms in integer maths, so frame 3 is due at 50 ms.
                // The loop sleeps only when it is ahead of that schedule, so frames that ran late
                // are followed by frames with no sleep until the schedule is met again.
                if (RealTime) { int ahead = (int)(i * 1000 / 60 - clock.ElapsedMilliseconds); if (ahead > 0) Thread.Sleep(ahead); }
            }
        }

        void SyncItem(LaserGlassesItem item)
        {
            // WriteItem writes 1 + 4 + 8 + 1 + 1 = 15 bytes, within the 32 allocated.
            using var w = new FastBufferWriter(32, Allocator.Temp);
            WriteItem(w, item);
            // A client sends only to the server; the server applies the record in ReceivedRound
            // and re-broadcasts it to everyone.
            if (Net.IsServer) Net.CustomMessagingManager.SendNamedMessageToAll(RoundMessage, w);
            else Net.CustomMessagingManager.SendNamedMessage(RoundMessage, NetworkManager.ServerClientId, w);
        }

        void WriteItem(FastBufferWriter w, LaserGlassesItem item)
        {
            w.WriteValueSafe(ItemKind);
            // The index of the pair in Glasses, or -1 if the item is not one of them.
            w.WriteValueSafe(Array.IndexOf(Glasses, item));
            w.WriteValueSafe(item.playerHeldBy != null ? item.playerHeldBy.actualClientId : Nobody);
            w.WriteValueSafe(item.isHeld);
            w.WriteValueSafe(item.isPocketed);
        }

        /// <summary>Host: a joining client takes its slot; everyone learns the roster and the
        /// newcomer who holds what.</summary>
        void ClientConnected(ulong id)
        {
            // Only ids 0 to 3 have a player slot; any connected id still goes into the roster.
            if (id < (ulong)Players.Length) Players[id].isPlayerControlled = true;
            // 1 byte of kind, 4 bytes of count and 8 bytes per id: four clients take 37 of the 64
            // bytes.
            using (var roster = new FastBufferWriter(64, Allocator.Temp))
            {
                roster.WriteValueSafe(RosterKind);
                roster.WriteValueSafe(Net.ConnectedClientsIds.Count);
                foreach (ulong c in Net.ConnectedClientsIds) roster.WriteValueSafe(c);
                // Sent to everyone, so clients that were already connected also update who is
                // controlled.
                Net.CustomMessagingManager.SendNamedMessageToAll(RoundMessage, roster);
            }
            // Only the newcomer gets the state of every pair, one message per pair.
            foreach (LaserGlassesItem item in Glasses)
            {
                using var w = new FastBufferWriter(32, Allocator.Temp);
                WriteItem(w, item);
                Net.CustomMessagingManager.SendNamedMessage(RoundMessage, id, w);
            }
        }

        void ReceivedRound(ulong sender, FastBufferReader r)
        {
            // The first byte chooses the layout of the rest of the payload.
            r.ReadValueSafe(out byte kind);
            if (kind == RosterKind)
            {
                r.ReadValueSafe(out int count);
                var ids = new ulong[count];
                for (int i = 0; i < count; i++) r.ReadValueSafe(out ids[i]);
                // Dead players are skipped and keep isPlayerControlled as it is.
                foreach (PlayerControllerB p in Players) if (!p.isPlayerDead) p.isPlayerControlled = ids.Contains(p.actualClientId);
                return;
            }
            // Read in the order WriteItem writes them.
            r.ReadValueSafe(out int index); r.ReadValueSafe(out ulong holder);
            r.ReadValueSafe(out bool held); r.ReadValueSafe(out bool pocketed);
            LaserGlassesItem item = Glasses[index];
            // A holder of 4 or more, Nobody included, means no player.
            PlayerControllerB p2 = holder < (ulong)Players.Length ? Players[holder] : null;
            // A record naming the local player as holder is dropped entirely, and the server skips
            // its re-broadcast too, because Run already applied the change locally.
            if (p2 == Local) return;
            if (held && p2 != null)
            {
                // EquipItem is called only when the pair was not held before or comes out of the
                // pocket. The pair is pocketed only if it is not already pocketed, so a repeated
                // record changes nothing.
                bool wasHeld = item.isHeld;
                item.playerHeldBy = p2; item.isHeld = true; p2.ItemSlots[0] = item;
                if (pocketed && !item.isPocketed) { p2.currentlyHeldObjectServer = null; item.PocketItem(); }
                else if (!pocketed && (!wasHeld || item.isPocketed)) { p2.currentlyHeldObjectServer = item; item.EquipItem(); }
            }
            else if (!held && item.isHeld && item.playerHeldBy != null)
            {
                // The holder is saved first because DiscardItem clears playerHeldBy.
                PlayerControllerB h = item.playerHeldBy;
                item.DiscardItem();
                h.ItemSlots[0] = null; h.currentlyHeldObjectServer = null;
                // The pair is put down in front of its former holder, as the local drop command
                // does.
                item.transform.position = Ground(h);
            }
            // The server relays every record it accepts to all clients, which is how one client's
            // change reaches the others.
            if (Net.IsServer)
                using (var w = new FastBufferWriter(32, Allocator.Temp)) { WriteItem(w, item); Net.CustomMessagingManager.SendNamedMessageToAll(RoundMessage, w); }
        }

        /// <summary>What the local player sees and hears.</summary>
        public void Status()
        {
            var o = _out;
            o.WriteLine($"--- status: frame {Time.frameCount}, t={Time.time:F2}s, as {Local.playerUsername} ---");
            // The local player counts as blinded when any Volume exists under their camera; the
            // first one's weight is shown.
            Volume blur = Local.gameplayCamera.GetComponentsInChildren<Volume>().FirstOrDefault();
            o.WriteLine($"health {Local.health}, dead {Local.isPlayerDead}, blinded " + (blur != null ? $"yes (volume weight {blur.weight:F2})" : "no"));
            foreach (GuiDraw d in GUI.Drawn) o.WriteLine("gui " + d);
            // Only enabled line renderers count; the length is the distance from position 0 to
            // position 1.
            foreach (LineRenderer beam in Object.FindObjectsOfType<LineRenderer>().Where(b => b.enabled))
                o.WriteLine($"beam {beam.name}: length {Vector3.Distance(beam.GetPosition(0), beam.GetPosition(1)):F2} m, ends at {beam.GetPosition(1)}");
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
            {
                // Effects are found by object name across the whole scene.
                if (t.name.EndsWith("EmitterGlow")) o.WriteLine($"glow {t.name} at {t.position}");
                if (t.name == "LaserGlasses_RedFlash") o.WriteLine($"red flash at {t.position}, scale {t.localScale.x:F2}");
                if (t.name == "LaserGlasses_VANTA_WornOnVisor")
                    o.WriteLine($"worn frame on {t.parent.name} at {t.position}, scale {t.lossyScale.x:F2}, " +
                        (t.GetComponentsInChildren<Renderer>().Any(r => r.enabled) ? "shown" : "hidden"));
            }
            // The true argument also finds inactive particle systems.
            foreach (ParticleSystem sparks in Object.FindObjectsOfType<ParticleSystem>(true))
            {
                // The first child, if any, is read as the impact flash, reported only while it is
                // active.
                Transform flash = sparks.transform.childCount > 0 ? sparks.transform.GetChild(0) : null;
                o.WriteLine($"impact {sparks.name}: " + (flash != null && flash.gameObject.activeSelf ? $"flash at {flash.position}" : "no flash") +
                    $", sparks emitted {sparks.EmittedCount}");
            }
            int scorches = Object.FindObjectsOfType<Transform>().Count(t => t.name == "LaserGlasses_Scorch");
            o.WriteLine($"scorch marks active: {scorches}");
            // Started only grows, so skipping the entries already seen leaves just the new sounds.
            var heard = AudioSource.Started.Skip(_soundsSeen).ToList();
            _soundsSeen = AudioSource.Started.Count;
            o.WriteLine("sounds since last status: " + (heard.Count == 0 ? "none" : string.Join("; ", heard)));
            o.WriteLine($"enemy: HP {Enemy.enemyHP}, dead {Enemy.isEnemyDead}");
            foreach (LaserGlassesItem g in Glasses)
            {
                var scan = g.GetComponentInChildren<ScanNodeProperties>();
                o.WriteLine($"glasses {Array.IndexOf(Glasses, g)}: holder {(g.playerHeldBy != null ? g.playerHeldBy.playerUsername : "none")}, " +
                    $"pocketed {g.isPocketed}, scan \"{scan?.headerText}\"");
            }
            // The four hand slots followed by the utility slot, as built in the constructor.
            o.WriteLine("slot icons: " + string.Join(", ", Hud.itemSlotIcons.Append(Hud.itemOnlySlotIcon).Select(Icon)));
            o.WriteLine("reelingUp: " + string.Join(", ", Players.Select(p => $"{p.playerUsername} {p.playerBodyAnimator.GetBool("reelingUp")}")));
        }

        string Icon(UnityEngine.UI.Image image)
        {
            Sprite s = image.sprite;
            if (s == null) return "empty";
            // Compares against the local pair's icon; every pair comes from the same shop item.
            return s == LocalGlasses.itemProperties.itemIcon ? "glasses icon" : $"other sprite ({s.texture.width}x{s.texture.height})";
        }

        public void Dispose()
        {
            // Unpressed so the next session's input starts clean, since the action outlives this
            // round.
            _use.SetPressed(false);
            Net.Shutdown();
        }
    }
}
