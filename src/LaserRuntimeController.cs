/*
 * Runs the laser glasses as one plain-object service: it registers the store item, reads config,
 * and each frame (driven by the item's tick) binds named network messages, simulates heat, warmup
 * and hits on the server, predicts state on the owning client, and draws beams, the worn frame and
 * the HUD. Clients send Start/Stop/Aim/Wear/Unwear commands. The server keeps a GlassState per
 * item id, checks that the sender owns the item, and broadcasts state events that every client
 * copies into a ClientState, which drives visuals, sounds and poses. Enemy and player damage is
 * decided on the server and applied by the affected client through the game's own damage calls.
 * ClearSession must run whenever the network manager changes, so stale handlers and per-session
 * dictionaries are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace VelleVo
{
    /// <summary>
    /// Only one instance exists, held in _instance; the static Instance* entry points below forward
    /// every call to it.
    /// </summary>
    internal sealed class LaserRuntimeController
    {
        public const string ModGuid = "velneto.laserglasses";
        public const string ModVersion = "0.7.29";
        /// <summary>
        /// The four named-message channels. Clients and server must agree on these exact names, and
        /// each payload layout is fixed by the matching write and read code below.
        /// </summary>
        private const string EnemyMessage = "velneto.laserglasses.enemy.v75";
        private const string CmdMessage = "velneto.laserglasses.command.v75";
        private const string StateMessage = "velneto.laserglasses.state.v75";
        private const string HitMessage = "velneto.laserglasses.hit.v75";

        /// <summary>
        /// Byte-valued so a command or event fits in one byte on the wire. ReceivedCommand rejects
        /// values outside Start..Unwear and ReceivedState rejects values outside Wear..Explosion, so
        /// new members must stay contiguous and those checks must be updated with them.
        /// </summary>
        private enum Command : byte { Start = 1, Stop = 2, Aim = 3, Wear = 4, Unwear = 5 }
        private enum Event : byte { Wear = 1, Beam = 2, Explosion = 3 }
        /// <summary>
        /// Maximum beam length in metres, used both for the server hit trace and for the drawn beam
        /// end when nothing is hit.
        /// </summary>
        private const float LaserRange = 28f;
        /// <summary>
        /// Shared non-allocating raycast buffer. TraceBeam falls back to an allocating cast when
        /// all 48 slots are filled.
        /// </summary>
        private static readonly RaycastHit[] BeamHits = new RaycastHit[48];
        private static LaserRuntimeController _instance;

        /// <summary>
        /// Authoritative server record per glasses network id, kept in _server. Worn, Warming,
        /// Firing and Broken form the lifecycle, and Heat accumulates while firing. WarmupUntil,
        /// NextDamage, NextSync and LastAim are Time.time values that drive the start of firing,
        /// the 0.25 s hit pulses, state broadcasts and the 1 s aim timeout.
        /// </summary>
        private sealed class GlassState
        {
            public ulong Owner;
            public bool Worn, Warming, Firing, Broken;
            public float Heat, CooldownUntil, WarmupUntil, NextDamage, NextSync;
            public float LastAim;
            public Vector3 Direction = Vector3.forward;
        }
        /// <summary>
        /// Client mirror of GlassState per item id. Server broadcasts (or the host's local echo)
        /// and local prediction both write it; DrawBeams, the HUD and the slot icons read it.
        /// </summary>
        private sealed class ClientState
        {
            public ulong Owner;
            public bool Worn, Warming, Firing, Broken;
            public float Heat;
            public Vector3 Direction;
            public float CooldownRemaining;
            public float CooldownEndTime;
        }
        /// <summary>
        /// Scene objects for one worn item: the frame, parented to the player root and placed
        /// against HeadAnchor, plus world-space beam lines, aura lines, emitter glows and one
        /// impact effect. DestroyVisual must free every one of them.
        /// </summary>
        private sealed class GlassVisual
        {
            public GameObject Frame;
            public Transform HeadAnchor;
            public Renderer[] WornRenderers;
            public bool FrameVisible;
            public float NextAnchorCheck;
            public LineRenderer Left, Right, LeftAura, RightAura;
            public GameObject LeftGlow, RightGlow;
            public LaserContact LeftImpact;
        }
        /// <summary>
        /// Cached local offset of the worn frame in the head bone's space, computed once per head
        /// transform from the WornFaceOffset settings.
        /// </summary>
        private sealed class HeadMount
        {
            public Vector3 Position;
            public Quaternion Rotation;
        }
        /// <summary>
        /// Per-enemy time of the last laser hit. Starting at -100 lets the first hit on a new enemy
        /// pass the interval check at once.
        /// </summary>
        private sealed class EnemyExposure
        {
            public float LastHit = -100f;
        }

        /// <summary>
        /// Item ids whose owner currently has the reelingUp animator bool set by this service, so
        /// the bool can be cleared exactly once.
        /// </summary>
        private readonly HashSet<ulong> _posedItems = new HashSet<ulong>();
        /// <summary>
        /// Base local position of the worn frame inside the head bone, before the configured offset
        /// is added.
        /// </summary>
        private static readonly Vector3 FixedHeadFit = new Vector3(0.001f, 0.2017f, 0.1520f);

        /// <summary>
        /// Server-only state keyed by glasses NetworkObjectId. An entry is added only when a
        /// command passes the ownership check.
        /// </summary>
        private readonly Dictionary<ulong, GlassState> _server = new Dictionary<ulong, GlassState>();
        /// <summary>
        /// Client view keyed by the same id. On the host, BroadcastState's local echo updates it
        /// directly.
        /// </summary>
        private readonly Dictionary<ulong, ClientState> _clients = new Dictionary<ulong, ClientState>();
        /// <summary>
        /// Scene objects built for each worn item id. RefreshVisual rebuilds them, and they are
        /// cleared on scene load and at session end.
        /// </summary>
        private readonly Dictionary<ulong, GlassVisual> _visuals = new Dictionary<ulong, GlassVisual>();
        /// <summary>
        /// Owners already warned about a missing head bone, so the warning is logged once until the
        /// head is found.
        /// </summary>
        private readonly HashSet<ulong> _warnedMissingHead = new HashSet<ulong>();
        /// <summary>
        /// Item id of the burst the local player is holding, or ulong.MaxValue when none is held;
        /// paired with _wasHoldingFire.
        /// </summary>
        private ulong _lastHeldId = ulong.MaxValue;
        /// <summary>
        /// Frame guard, so TickOnce does its work at most once per rendered frame however many
        /// callers drive it.
        /// </summary>
        private int _lastTickFrame = -1;
        /// <summary>
        /// Item id last reported to the server as worn by the local player, so Wear and Unwear are
        /// sent only when it changes.
        /// </summary>
        private ulong _lastWearId = ulong.MaxValue;
        /// <summary>
        /// Together with _lastGuiType, limits DrawGUI to one pass per event type per frame.
        /// </summary>
        private int _lastGuiFrame = -1;

        private static ManualLogSource Log;
        private bool _missingPoseWarningShown;
        // Configuration
        private ConfigEntry<int> _storePrice;
        private ConfigEntry<int> _referenceMaxHealth;
        private ConfigEntry<int> _pvpDamage;
        private ConfigEntry<float> _tintOpacity;
        private ConfigEntry<bool> _raisePose;
        private ConfigEntry<bool> _useUtilitySlot;
        private ConfigEntry<float> _headX, _headY, _headZ, _headScale;
        /// <summary>
        /// Heat is counted in units that grow by HeatGainMultiplier per second of firing. With the
        /// 1.2 default, SafeSeconds 3 is reached after 2.5 s of continuous fire and
        /// ForcedExplosionSeconds 7 after about 5.8 s.
        /// </summary>
        private ConfigEntry<float> _safeTime, _maxHeat, _coolRate, _risk, _warmup, _heatRate,
            _deathChance, _enemyHitInterval;
        private ConfigEntry<int> _enemyDamage;
        private ConfigEntry<int> _rarity;
        private ConfigEntry<bool> _pvpEnabled;
        private bool _itemRegistered;
        /// <summary>
        /// The NetworkManager whose named handlers are currently registered. Comparing it with
        /// NetworkManager.Singleton detects a new or restarted session.
        /// </summary>
        private NetworkManager _registeredNetwork;
        /// <summary>
        /// Unscaled time when the local blur and overlay end; 0 means not blinded.
        /// </summary>
        private float _blindedUntil;
        private Volume _injuryVolume;
        private VolumeProfile _injuryProfile;
        /// <summary>
        /// Static camera field of an optional emote mod, found by reflection once; null when that
        /// type is absent.
        /// </summary>
        private static FieldInfo _emoteCameraField;
        private static bool _emoteCameraResolved;
        /// <summary>
        /// Unscaled time of the next Aim command. It is reset to 0 on a new burst, so the first aim
        /// goes out immediately.
        /// </summary>
        private float _nextAim;
        /// <summary>
        /// Reused key snapshots, so the dictionaries can change while being iterated without
        /// allocating a list each frame.
        /// </summary>
        private readonly List<ulong> _serverKeys = new List<ulong>();
        private readonly List<ulong> _clientKeys = new List<ulong>();
        /// <summary>
        /// Weakly keyed by head Transform, so entries vanish with destroyed players. A config
        /// change replaces the whole table, which forces every mount to be recomputed.
        /// </summary>
        private ConditionalWeakTable<Transform, HeadMount> _headMounts = new ConditionalWeakTable<Transform, HeadMount>();
        private readonly ConditionalWeakTable<EnemyAI, EnemyExposure> _enemyExposure =
            new ConditionalWeakTable<EnemyAI, EnemyExposure>();
        /// <summary>
        /// True if the local fire input was held on the previous poll; paired with _lastHeldId to
        /// detect a press, a release or an item switch.
        /// </summary>
        private bool _wasHoldingFire;
        /// <summary>
        /// True once a Start has been sent for the current hold, so a release sends Stop only for
        /// bursts that actually started.
        /// </summary>
        private bool _localBurstStarted;
        private Texture2D _hudPixel;
        private bool _networkWarned;
        private float _nextInputDiagnostic;
        private bool _lastInputValid;
        /// <summary>
        /// Client-side heat estimate for the local wearer. Every server state for the local owner
        /// overwrites it, and it is shown only when no network is listening.
        /// </summary>
        private float _localPredictedHeat;
        /// <summary>
        /// Time.time when the local warmup prediction switches to firing.
        /// </summary>
        private float _localWarmupUntil;
        /// <summary>
        /// Last item the item callbacks reported as held by the local owner; GetSelectedGlasses
        /// tries it first.
        /// </summary>
        private LaserGlassesItem _localEquippedItem;
        private bool _loggedFirstTick;
        private bool _loggedFirstActivation;
        private bool _warnedMissingNetwork;
        private EventType _lastGuiType;
        /// <summary>
        /// Counts scene loads; it appears only in the scene-load log line.
        /// </summary>
        private int _sceneGeneration;
        private float _nextNetworkFaultLog;
        private float _nextBeamDiagnostic;
        private float _nextClientCleanup;
        /// <summary>
        /// Cached game input action for item use. It is cleared when it throws, so the next read
        /// looks it up again.
        /// </summary>
        private static InputAction _useAction;

        /// <summary>
        /// Kind byte carried in the enemy message; HandleEnemyMessage ignores any other value.
        /// </summary>
        private const byte EnemyHitKind = 1;

        /// <summary>
        /// Creates the singleton once per process; a second call only logs. _instance is reset to
        /// null if Initialize throws, so a failed start leaves the Instance* entry points reporting
        /// a missing service instead of calling a half-built one.
        /// </summary>
        internal static void InitializeOnce(ConfigFile config, ManualLogSource logger)
        {
            if (_instance != null)
            {
                logger.LogWarning("Laser v" + ModVersion +
                    " service already initialized; duplicate bootstrap ignored.");
                return;
            }

            // The runtime logic deliberately lives in a pure CLR singleton. This removes
            // the Unity GameObject/component lifecycle from the gameplay code: no scene
            // object, no OnDestroy component removal and no opportunity for an inactive
            // or removed proxy to make input silently inert.
            var service = new LaserRuntimeController();
            _instance = service;
            try
            {
                service.Initialize(config, logger);
            }
            catch
            {
                _instance = null;
                throw;
            }
        }

        /// <summary>
        /// Entry points called by the item behaviour. Each forwards to the singleton or, if it was
        /// never created, logs one error for the whole process; InstanceGUI then does nothing.
        /// </summary>
        internal static void InstanceTick(LaserGlassesItem item)
        {
            if (_instance != null) _instance.TickFromItem(item);
            else MissingServiceOnce();
        }
        internal static void InstanceActivation(LaserGlassesItem item, bool down)
        {
            if (_instance != null) _instance.OnItemActivation(item, down);
            else MissingServiceOnce();
        }
        internal static void InstanceEquip(LaserGlassesItem item, bool equipped)
        {
            if (_instance != null) _instance.OnItemEquip(item, equipped);
            else MissingServiceOnce();
        }
        internal static void InstanceGUI()
        {
            if (_instance != null) _instance.DrawGUI();
        }
        private static bool _missingServiceLogged;
        private static void MissingServiceOnce()
        {
            if (_missingServiceLogged) return;
            _missingServiceLogged = true;
            Debug.LogError("[VelleVo] v0.7.29 managed service was never initialized. " +
                "Check for an earlier BepInEx startup error or duplicate DLLs.");
        }

        /// <summary>
        /// Subscribes to scene loads and to HDRP camera rendering, binds every config entry, then
        /// registers the item. A registration error is logged rather than thrown, so the service
        /// still ticks without a shop item. The HUD pixel is a 1x1 white texture that GUI.color
        /// tints for every overlay and bar.
        /// </summary>
        internal void Initialize(ConfigFile config, ManualLogSource logger)
        {
            Log = logger;
            Log.LogInfo("Laser runtime v" + ModVersion + " CLR service CREATED; no scene " +
                "GameObject dependency; assemblyMVID=" +
                typeof(LaserRuntimeController).Module.ModuleVersionId.ToString("N"));
            SceneManager.sceneLoaded += OnSceneLoaded;
            RenderPipelineManager.beginCameraRendering += FollowAnimatedHeads;
            _storePrice = config.Bind("Shop", "LaserGlassesPrice", 300, "Credits to buy Laser Glasses from the terminal");
            _referenceMaxHealth = config.Bind("Explosion", "ReferenceMaximumHealth", 100, "Used to calculate survival HP percentage when another mod raises the player's maximum health");
            _tintOpacity = config.Bind("Visuals", "SubtleRedTintOpacity", 0.07f, "Mild red tint while Laser Glasses are equipped, even when not firing (0-0.15 recommended)");
            _raisePose = config.Bind("Visuals", "ExperimentalVanillaRaisedHandPose", true, "Uses built-in shovel wind-up pose while firing. Approximates a raised hand, not a custom temple animation; disable if it conflicts with another animation mod.");
            _useUtilitySlot = config.Bind("Equipment", "UseVanillaUtilitySlot", false, "Allow the vanilla utility slot. In this mode glasses are store equipment and do not spawn as scrap. Use identical settings on all clients.");
            _headX = config.Bind("Visuals", "WornFaceOffsetX", 0f, "Move the worn glasses left/right, metres (0 = default fit).");
            _headY = config.Bind("Visuals", "WornFaceOffsetY", -0.018f, "Move the worn glasses up/down, metres (default -0.018 = default fit; higher value = higher).");
            _headZ = config.Bind("Visuals", "WornFaceOffsetZ", 0.105f, "Move the worn glasses forward/back, metres (default 0.105 = default fit). Increase if they sink into the visor.");
            _headScale = config.Bind("Visuals", "WornFaceScale", 0.95f, "Scale of on-head 3D glasses (0.7-1.2). World pickup size unchanged.");
            _safeTime = config.Bind("Heat", "SafeSeconds", 3f, "Heat before the risk of explosion begins");
            _maxHeat = config.Bind("Heat", "ForcedExplosionSeconds", 7f, "Heat at which explosion is guaranteed");
            _coolRate = config.Bind("Heat", "CoolingPerSecond", 0.800f, "How quickly heat falls when not firing");
            _risk = config.Bind("Heat", "MaximumExplosionHazardPerSecond", 0.800f, "Explosion hazard per second at maximum heat");
            _heatRate = config.Bind("Heat", "HeatGainMultiplier", 1.2f, "Rate of heat gain while firing: default +20% (1.0 = old rate). Existing CooldownSeconds setting is ignored.");
            _warmup = config.Bind("Weapon", "GestureWarmupSeconds", 0.35f, "Time spent raising the arm before the laser fires, seconds");
            _deathChance = config.Bind("Explosion", "DeathProbability", 0.40f, "Probability of death instead of surviving blinded with 1-10 HP");
            _pvpEnabled = config.Bind("Weapon", "PlayerDamageEnabled", true, "Server-validated laser hits may damage other players");
            _pvpDamage = config.Bind("Weapon", "PlayerDamagePerPulse", 6, "Damage inflicted on another player every 0.25 seconds (1-20)");
            _enemyDamage = config.Bind("Weapon", "EnemyDamagePerHit", 1, "Vanilla damage per laser hit on an enemy (1-20). A shovel hit is 1. Enemies die by the game's own HP rules.");
            _enemyHitInterval = config.Bind("Weapon", "EnemyHitInterval", 1f, "Seconds between laser hits on the same enemy while the beam is on it (0.25-10).");
            _rarity = config.Bind("Spawn", "OptionalNaturalSpawnWeight", 0, "Optional natural spawn weight; 0 = only from the shop");
            // Changing any face offset discards all cached head mounts, and PositionWornModel
            // recomputes them on its next call. WornFaceScale is not cached and takes effect
            // immediately.
            EventHandler headSettingChanged = (s, e) => _headMounts =
                new ConditionalWeakTable<Transform, HeadMount>();
            _headX.SettingChanged += headSettingChanged;
            _headY.SettingChanged += headSettingChanged;
            _headZ.SettingChanged += headSettingChanged;
            try
            {
                RegisterItem();
            }
            catch (Exception ex)
            {
                Log.LogError("Could not register Laser Glasses: " + ex);
            }
            LaserAudio.Initialize();
            _hudPixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _hudPixel.SetPixel(0, 0, Color.white);
            _hudPixel.Apply();
            Log.LogInfo("Laser Glasses v" + ModVersion + ": initialized. Utility slot enabled=" +
                _useUtilitySlot.Value + ".");
        }

        /// <summary>
        /// Builds the network prefab at runtime: a solid pickup collider, an audio source, the
        /// procedural model, the item behaviour with its Item asset, and a trigger scan node.
        /// _itemRegistered prevents a second prefab on repeated calls.
        /// </summary>
        private void RegisterItem()
        {
            if (_itemRegistered) return;
            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("VelneTo_LaserGlasses_v1");
            LaserAudio.Initialize();
            prefab.tag = "PhysicsProp";
            int propsLayer = LayerMask.NameToLayer("Props");
            if (propsLayer < 0)
            {
                propsLayer = 6; // vanilla Lethal Company Props layer
                Log.LogWarning("Props layer not found by name; using expected Lethal Company index 6.");
            }
            prefab.layer = propsLayer;
            var col = prefab.AddComponent<BoxCollider>(); col.isTrigger = false; col.enabled = true;
            col.size = new Vector3(0.62f, 0.44f, 0.44f); col.center = new Vector3(0, 0.19f, 0);
            var au = prefab.AddComponent<AudioSource>(); au.playOnAwake = false;
            MeshRenderer rend = ProceduralModel.BuildGlasses(prefab.transform, 1f, true);
            LaserGlassesItem item = prefab.AddComponent<LaserGlassesItem>();
            Item asset = ScriptableObject.CreateInstance<Item>(); asset.name = "VelneToLaserGlassesAsset";
            asset.itemName = "Laser Glasses";
            asset.spawnPrefab = prefab;
            // Example: with UseVanillaUtilitySlot false, spawn weight 0 gives isScrap false (shop
            // only) and weight 5 adds scrap registration with rarity 5. With the utility slot
            // enabled, the item is always shop only.
            asset.isScrap = !_useUtilitySlot.Value && _rarity.Value > 0;
            asset.holdButtonUse = true; asset.requiresBattery = false;
            asset.automaticallySetUsingPower = false; asset.batteryUsage = 0f;
            asset.disallowUtilitySlot = !_useUtilitySlot.Value;
            asset.isDefensiveWeapon = true;
            asset.grabSFX = LaserAudio.Pickup; asset.dropSFX = LaserAudio.Drop; asset.pocketSFX = LaserAudio.Pocket;
            asset.minValue = 60; asset.maxValue = 110;
            asset.weight = 1.03f;
            asset.twoHanded = false; asset.twoHandedAnimation = false;
            asset.itemSpawnsOnGround = true;
            asset.restingRotation = Vector3.zero;
            asset.verticalOffset = .012f;
            asset.canBeGrabbedBeforeGameStart = true;
            asset.isConductiveMetal = false;
            asset.grabAnim = "HoldOneItem";
            asset.toolTips = new[] { "Hold LMB: fire lasers", "Release to cool | Overheat can explode" };
            asset.itemIcon = ProceduralModel.CreateIcon();
            item.itemProperties = asset; item.grabbable = true; item.isInFactory = true; item.grabbableToEnemies = true;
            item.mainObjectRenderer = rend;
            GameObject scan = new GameObject("ScanNode"); scan.transform.SetParent(prefab.transform, false); scan.transform.localPosition = new Vector3(0,.18f,0);
            int scanLayer = LayerMask.NameToLayer("ScanNode");
            if (scanLayer < 0)
            {
                scanLayer = 22; // vanilla Lethal Company ScanNode layer
                Log.LogWarning("ScanNode layer not found by name; using expected Lethal Company index 22.");
            }
            scan.layer = scanLayer;
            var sc = scan.AddComponent<BoxCollider>(); sc.size = new Vector3(.72f,.5f,.6f); sc.isTrigger = true;
            var node = scan.AddComponent<ScanNodeProperties>(); node.nodeType = 2; node.headerText = "Laser Glasses"; node.subText = "Value: "; node.minRange = 0; node.maxRange = 13; node.requiresLineOfSight = true; node.creatureScanID = -1;
            TerminalNode info = ScriptableObject.CreateInstance<TerminalNode>();
            info.name = "VelneToLaserGlassesInfo";
            info.displayText = "LASER GLASSES - VX7 VANTA\n\nTwin beams from the optical emitters. Hold LMB to fire.\nRelease to cool, then fire again immediately (no fixed cooldown).\nLong bursts cause dangerous overheat and possible explosion.\n\n";
            // The shop registration always happens. The price is clamped to 1..99999 and the
            // rarity to 1..100, so a configured price of 0 becomes 1.
            Items.RegisterShopItem(asset, null, null, info, Mathf.Clamp(_storePrice.Value, 1, 99999));
            if (asset.isScrap) Items.RegisterScrap(asset, Mathf.Clamp(_rarity.Value, 1, 100), LethalLib.Modules.Levels.LevelTypes.All);
            _itemRegistered = true;
            Log.LogInfo("Registered Laser Glasses v" + ModVersion + " (price " + _storePrice.Value +
                ", root layer=" + LayerMask.LayerToName(prefab.layer) + "[" + prefab.layer +
                "], ScanNode layer=" + LayerMask.LayerToName(scan.layer) + "[" + scan.layer +
                "], pickup collider=" + col.size + ").");
        }

        /// <summary>
        /// Local player from StartOfRound, falling back to GameNetworkManager when the round object
        /// or its local controller is not set yet; null before either exists.
        /// </summary>
        private static PlayerControllerB LocalPlayer =>
            StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController != null
                ? StartOfRound.Instance.localPlayerController : GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Finds a living, controlled player by client id. It returns null for dead players, so
        /// server checks and new visuals skip them.
        /// </summary>
        private static PlayerControllerB PlayerFor(ulong id)
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null || s.allPlayerScripts == null) return null;
            foreach (PlayerControllerB p in s.allPlayerScripts)
                if (p != null && p.actualClientId == id && p.isPlayerControlled && !p.isPlayerDead) return p;
            return null;
        }
        // Also finds dead players, so state tied to them can still be cleaned up.
        private static PlayerControllerB PlayerForAny(ulong id)
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null || s.allPlayerScripts == null) return null;
            foreach (PlayerControllerB p in s.allPlayerScripts)
                if (p != null && p.actualClientId == id && (p.isPlayerControlled || p.isPlayerDead)) return p;
            return null;
        }
        /// <summary>
        /// Looks up the glasses behaviour by network id in the spawned-object table. It returns
        /// null for despawned objects or objects without that behaviour, and callers treat null as
        /// the item being gone.
        /// </summary>
        private static LaserGlassesItem ItemFor(ulong netId)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.SpawnManager == null) return null;
            NetworkObject obj;
            return net.SpawnManager.SpawnedObjects.TryGetValue(netId, out obj) ? obj.GetComponent<LaserGlassesItem>() : null;
        }

        /// <summary>
        /// Objects from the old scene are destroyed with it, so visuals are dropped here. DrawBeams
        /// rebuilds them for any entry in _clients that is still worn.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // This service has no GameObject, so scene changes cannot remove its behavior.
            _sceneGeneration++;
            Log.LogDebug("Laser v" + ModVersion + " sceneLoaded name=" + scene.name +
                " generation=" + _sceneGeneration + " frame=" + Time.frameCount +
                "; CLR service alive.");
            DropAllVisuals();
        }
        // Driven from LaserGlassesItem. The managed service remains alive even if Unity
        // destroys the relay component, and duplicate calls are frame-guarded.
        internal void TickFromItem(LaserGlassesItem item)
        {
            // The item behaviour calls this every frame. When the caller is the local owner's
            // held, unpocketed glasses, it is remembered as the equipped item before the shared
            // tick runs.
            if (item != null && item.playerHeldBy != null && item.playerHeldBy.IsOwner &&
                item.isHeld && !item.isPocketed) _localEquippedItem = item;
            TickOnce();
        }

        /// <summary>
        /// Per-frame pipeline. The order matters: networking is bound or cleared first, then server
        /// state advances, then local blur, input polling, icons, scorch expiry and cleanup run,
        /// and beams are drawn last so they show this frame's state. An exception ends the frame's
        /// work and is logged at most once every 3 s.
        /// </summary>
        private void TickOnce()
        {
            if (_lastTickFrame == Time.frameCount) return;
            _lastTickFrame = Time.frameCount;
            if (!_loggedFirstTick)
            {
                _loggedFirstTick = true;
                Log.LogDebug("Laser v" + ModVersion + " CLR tick ALIVE; frame=" + Time.frameCount +
                    "; driver=plugin-or-item, net handlers will be installed when listening.");
            }
            try
            {
                NetworkManager net = NetworkManager.Singleton;
                if (net != null && net.IsListening)
                {
                    if (_registeredNetwork != net) BindMessages(net);
                    _networkWarned = false;
                }
                else
                {
                    // Losing the network clears all session state and handlers, so a later session
                    // starts empty.
                    if (_registeredNetwork != null) ClearSession();
                    // A registered, unequipped glasses item may legitimately have no
                    // network yet. Do not log a warning at launch/menu time.
                    if (!_networkWarned && LocalPlayer != null)
                    {
                        _networkWarned = true;
                        Log.LogWarning("Laser Glasses: NetworkManager not listening. Local " +
                            "audio/visual fallback only; multiplayer damage requires network readiness.");
                    }
                }
                if (_blindedUntil > 0f && Time.unscaledTime >= _blindedUntil) _blindedUntil = 0f;
                if (net != null && net.IsListening && net.IsServer) TickServer();
                UpdateInjuryBlur();
                PollLocalInput();
                RefreshBrokenIcons();
                ProceduralModel.ExpireScorches();
                CleanupClientStates();
                // Rendering must sit after all input/state for the frame. This call is
                // idempotent per frame.
                DrawBeams();
            }
            catch (Exception ex)
            {
                if (Time.unscaledTime >= _nextInputDiagnostic)
                {
                    _nextInputDiagnostic = Time.unscaledTime + 3f;
                    Log.LogError("Laser Glasses tick failed: " + ex);
                }
            }
        }

        /// <summary>
        /// Every 2 s, drops client entries that are neither worn nor broken and whose item is no
        /// longer spawned, together with their pose and visuals. Broken entries are kept, so the
        /// broken icon still finds its state.
        /// </summary>
        private void CleanupClientStates()
        {
            if (Time.unscaledTime < _nextClientCleanup) return;
            _nextClientCleanup = Time.unscaledTime + 2f;
            _clientKeys.Clear();
            _clientKeys.AddRange(_clients.Keys);
            foreach (ulong id in _clientKeys)
            {
                ClientState state = _clients[id];
                if (!state.Worn && !state.Broken && ItemFor(id) == null)
                {
                    ResetPose(id);
                    GlassVisual visual;
                    if (_visuals.TryGetValue(id, out visual))
                    {
                        DestroyVisual(visual);
                        _visuals.Remove(id);
                    }
                    _clients.Remove(id);
                }
            }
        }

        /// <summary>
        /// Registers the four message handlers on the new manager after clearing any old session.
        /// Every peer registers all four, but each handler checks its role: commands are handled
        /// only on the server, while state, hit and enemy messages are accepted only on clients and
        /// only from the server id.
        /// </summary>
        private void BindMessages(NetworkManager net)
        {
            ClearSession();
            _registeredNetwork = net;
            net.CustomMessagingManager.RegisterNamedMessageHandler(CmdMessage, ReceivedCommand);
            net.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, ReceivedState);
            net.CustomMessagingManager.RegisterNamedMessageHandler(HitMessage, ReceivedPlayerHit);
            net.CustomMessagingManager.RegisterNamedMessageHandler(EnemyMessage, ReceivedEnemyMessage);
            if (net.IsServer)
            {
                // Send late joiners a snapshot of every tracked glasses item.
                net.OnClientConnectedCallback -= ClientJoined;
                // Removing the handler before adding it keeps a single subscription even if this
                // runs twice for the same manager.
                net.OnClientConnectedCallback += ClientJoined;
            }
            Log.LogInfo("Laser v" + ModVersion + " network handlers READY; isServer=" +
                net.IsServer + " localClientId=" + net.LocalClientId);
        }

        /// <summary>
        /// Undoes BindMessages and resets all per-session state: input flags, prediction, poses,
        /// server and client dictionaries, visuals and blindness. Exceptions while unsubscribing
        /// are swallowed, so the reset always completes.
        /// </summary>
        private void ClearSession()
        {
            // NetworkManager instances are reused across sessions. Unregister handlers
            // each time the manager changes or disconnects; otherwise a later session
            // may be left with stale handlers.
            if (_registeredNetwork != null)
            {
                try { _registeredNetwork.OnClientConnectedCallback -= ClientJoined; }
                catch { }
                if (_registeredNetwork.CustomMessagingManager != null)
                {
                    try
                    {
                        _registeredNetwork.CustomMessagingManager.UnregisterNamedMessageHandler(CmdMessage);
                        _registeredNetwork.CustomMessagingManager.UnregisterNamedMessageHandler(StateMessage);
                        _registeredNetwork.CustomMessagingManager.UnregisterNamedMessageHandler(HitMessage);
                        _registeredNetwork.CustomMessagingManager.UnregisterNamedMessageHandler(EnemyMessage);
                    }
                    catch { }
                }
            }
            _registeredNetwork = null;
            _wasHoldingFire = false; _localBurstStarted = false; _lastHeldId = ulong.MaxValue;
            _localPredictedHeat = 0f; _localWarmupUntil = 0f; _lastInputValid = false;
            // Poses are reset before _clients is cleared, because ResetPose reads the owner stored
            // there.
            foreach (ulong id in _posedItems.ToArray()) ResetPose(id);
            _posedItems.Clear(); _server.Clear(); _clients.Clear();
            _warnedMissingHead.Clear(); DropAllVisuals();
            _lastWearId = ulong.MaxValue;
            _localEquippedItem = null;
            _blindedUntil = 0f; UpdateInjuryBlur();
        }

        /// <summary>
        /// Keeps a local post-processing volume only while the player is blinded. It is created
        /// once; after that only its weight changes each frame, full until the last 3 s and then
        /// fading linearly (1.5 s left gives weight 0.5). The volume and its profile are destroyed
        /// when the timer ends, the player dies or the camera is missing.
        /// </summary>
        private void UpdateInjuryBlur()
        {
            PlayerControllerB p = LocalPlayer;
            Camera cam = p != null ? p.gameplayCamera : null;
            if (cam == null || p.isPlayerDead || Time.unscaledTime >= _blindedUntil)
            {
                if (_injuryVolume != null) UnityEngine.Object.Destroy(_injuryVolume.gameObject);
                if (_injuryProfile != null) UnityEngine.Object.Destroy(_injuryProfile);
                _injuryVolume = null; _injuryProfile = null;
                return;
            }
            if (_injuryVolume != null)
            {
                _injuryVolume.weight = Mathf.Clamp01((_blindedUntil - Time.unscaledTime) / 3f);
                return;
            }
            GameObject go = new GameObject("LaserGlasses_LocalEyeInjury");
            go.transform.SetParent(cam.transform, false);
            // The volume must sit on a layer that the camera's HDRP volume mask includes. The
            // lowest set bit is used, or layer 0 when the camera has no HD data.
            HDAdditionalCameraData additional = cam.GetComponent<HDAdditionalCameraData>();
            int cullingMask = additional != null ? additional.volumeLayerMask.value : 1;
            for (int layer = 0; layer < 32; layer++)
                if ((cullingMask & (1 << layer)) != 0) { go.layer = layer; break; }
            _injuryVolume = go.AddComponent<Volume>();
            // A very high priority makes this global volume win over other profiles that set the
            // same effects.
            _injuryVolume.isGlobal = true; _injuryVolume.priority = 10000f;
            _injuryProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _injuryVolume.sharedProfile = _injuryProfile;
            // This override supplies a clearly visible local eye injury.
            DepthOfField blur = _injuryProfile.Add<DepthOfField>(false);
            // Manual focus with the far blur starting 2 cm from the camera puts almost the whole
            // view into the far blur band.
            blur.focusMode.Override(DepthOfFieldMode.Manual);
            blur.nearFocusStart.Override(0f); blur.nearFocusEnd.Override(0.01f);
            blur.farFocusStart.Override(0.02f); blur.farFocusEnd.Override(0.1f);
            try
            {
                // Quality and far-blur strength are set through a private field read by
                // reflection. If that field is absent, only this extra strength is lost and the
                // base blur stays.
                blur.quality.levelAndOverride = new ValueTuple<int, bool>(0, true);
                blur.quality.overrideState = true;
                ClampedFloatParameter farBlur = typeof(DepthOfField).GetField("m_FarMaxBlur",
                    BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(blur) as ClampedFloatParameter;
                if (farBlur != null) farBlur.Override(farBlur.max);
            }
            catch (Exception ex) { Log.LogDebug("Injury blur quality override unavailable: " + ex.Message); }
            // Use HDRP's channel mixer for the low-vision look. The profile is destroyed
            // with the weighted volume when the injury ends.
            ChannelMixer view = _injuryProfile.Add<ChannelMixer>(false);
            // Equal gains on all three diagonal channels keep the hue and change only brightness.
            view.redOutRedIn.Override(5f);
            view.greenOutGreenIn.Override(5f);
            view.blueOutBlueIn.Override(5f);
        }

        /// <summary>
        /// Each frame, swaps the slot icon of any broken glasses in the local inventory, including
        /// the utility-only slot, for the broken sprite. Slots are walked only up to the shorter of
        /// the two arrays.
        /// </summary>
        private void RefreshBrokenIcons()
        {
            PlayerControllerB p = LocalPlayer; HUDManager hud = HUDManager.Instance;
            if (p == null || hud == null) return;
            if (p.ItemSlots != null && hud.itemSlotIcons != null)
                for (int i = 0; i < Math.Min(p.ItemSlots.Length, hud.itemSlotIcons.Length); i++)
                    UpdateBrokenIcon(p.ItemSlots[i], hud.itemSlotIcons[i]);
            UpdateBrokenIcon(p.ItemOnlySlot, hud.itemOnlySlotIcon);
        }
        /// <summary>
        /// Ignores non-glasses items and glasses with no client state; the sprite is assigned only
        /// when it differs.
        /// </summary>
        private void UpdateBrokenIcon(GrabbableObject item, Image icon)
        {
            if (icon == null) return;
            LaserGlassesItem glasses = item as LaserGlassesItem; ClientState state;
            if (glasses == null || !_clients.TryGetValue(glasses.NetworkObjectId, out state) || !state.Broken) return;
            // Retain the vanilla slot/quantity/battery layout and replace only the
            // artwork. This avoids leaking retained icon objects during long sessions.
            if (icon.sprite != ProceduralModel.BrokenIcon) icon.sprite = ProceduralModel.BrokenIcon;
        }

        /// <summary>
        /// Destroys and forgets every visual, as on scene load or session end.
        /// </summary>
        private void DropAllVisuals() { foreach (GlassVisual v in _visuals.Values) DestroyVisual(v); _visuals.Clear(); }
        /// <summary>
        /// Frees every object of one visual. Null fields are skipped, so a partly built visual can
        /// still be destroyed.
        /// </summary>
        private static void DestroyVisual(GlassVisual v)
        {
            if (v == null) return;
            if (v.Frame != null) UnityEngine.Object.Destroy(v.Frame);
            // Beam, glow and impact objects are world-space and are not parented to
            // v.Frame. Destroy them independently.
            if (v.Left != null) UnityEngine.Object.Destroy(v.Left.gameObject);
            if (v.Right != null) UnityEngine.Object.Destroy(v.Right.gameObject);
            if (v.LeftAura != null) UnityEngine.Object.Destroy(v.LeftAura.gameObject);
            if (v.RightAura != null) UnityEngine.Object.Destroy(v.RightAura.gameObject);
            if (v.LeftGlow != null) UnityEngine.Object.Destroy(v.LeftGlow);
            if (v.RightGlow != null) UnityEngine.Object.Destroy(v.RightGlow);
            if (v.LeftImpact != null) UnityEngine.Object.Destroy(v.LeftImpact.Root);
        }

        /// <summary>
        /// Server callback for a new connection. It sends each tracked item's full state to that
        /// client alone as a Wear event, which the client applies through the same UpdateLocalState
        /// path as live broadcasts.
        /// </summary>
        private void ClientJoined(ulong id)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || !net.ConnectedClientsIds.Contains(id)) return;
            foreach (KeyValuePair<ulong, GlassState> entry in _server.ToArray())
                SendStateToClient(Event.Wear, entry.Key, entry.Value, id);
            Log.LogDebug("Laser v" + ModVersion + " sent state snapshot to newly joined client=" + id);
        }

        /// <summary>
        /// Returns a transform to hang the worn frame on, trying in order: the skinned model's
        /// spine.004 bone, a fixed rig path, the animator's humanoid head, a playerGlobalHead field
        /// read by reflection, then any child named spine.004. Lookups that throw are skipped. Null
        /// means there is no head yet; RefreshVisual then waits and warns once.
        /// </summary>
        private static Transform GetHead(PlayerControllerB p)
        {
            if (p == null) return null;
            try
            {
                SkinnedMeshRenderer model = p.thisPlayerModel;
                if (model != null && model.bones != null)
                    foreach (Transform candidate in model.bones)
                        if (candidate != null && string.Equals(candidate.name, "spine.004", StringComparison.OrdinalIgnoreCase))
                            return candidate;
            }
            catch (Exception) { }
            Transform fixedPath = p.transform.Find("ScavengerModel/metarig/spine/spine.001/spine.002/spine.003/spine.004");
            if (fixedPath != null) return fixedPath;
            try
            {
                if (p.playerBodyAnimator != null && p.playerBodyAnimator.isHuman)
                {
                    Transform animatorHead = p.playerBodyAnimator.GetBoneTransform(HumanBodyBones.Head);
                    if (animatorHead != null) return animatorHead;
                }
            }
            catch (Exception) { }
            FieldInfo field = typeof(PlayerControllerB).GetField("playerGlobalHead",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field != null)
            {
                // The field may hold a Transform or a GameObject; skip destroyed objects.
                object value = field.GetValue(p);
                Transform stockTransform = value as Transform;
                if (stockTransform != null) return stockTransform;
                GameObject stockObject = value as GameObject;
                if (stockObject != null) return stockObject.transform;
            }
            // Last-resort search only; never fall back to the root player transform.
            foreach (Transform candidate in p.GetComponentsInChildren<Transform>(true))
                if (candidate != null && string.Equals(candidate.name, "spine.004", StringComparison.OrdinalIgnoreCase))
                    return candidate;
            return null;
        }

        /// <summary>
        /// Recursively sets one layer on a whole hierarchy; layers outside 0..31 are ignored.
        /// </summary>
        private static void SetLayerOnHierarchy(Transform root, int layer)
        {
            if (root == null || layer < 0 || layer > 31) return;
            root.gameObject.layer = layer;
            foreach (Transform child in root) SetLayerOnHierarchy(child, layer);
        }

        /// <summary>
        /// Places the worn frame on its head anchor. The local offset is computed once per head
        /// from the clamped settings, minus their defaults, so default settings give exactly
        /// FixedHeadFit. The result is divided by the head's lossy scale to turn metres into
        /// head-local units. Example: WornFaceOffsetZ 0.2 moves the frame 0.095 forward of the
        /// default fit, which is 0.19 local units on a head of scale 0.5.
        /// </summary>
        private void PositionWornModel(PlayerControllerB wearer, GlassVisual visual)
        {
            if (wearer == null || visual == null || visual.Frame == null || visual.HeadAnchor == null) return;
            Transform head = visual.HeadAnchor;
            HeadMount mount;
            if (!_headMounts.TryGetValue(head, out mount))
            {
                float headScale = Mathf.Max(0.01f, head.lossyScale.x);
                Vector3 adjustment = new Vector3(
                    Mathf.Clamp(_headX.Value, -0.30f, 0.30f),
                    Mathf.Clamp(_headY.Value, -0.30f, 0.30f) + 0.018f,
                    Mathf.Clamp(_headZ.Value, -0.30f, 0.60f) - 0.105f) / headScale;
                // Mount in the animated head's local space, after face/eye animation.
                // Do not follow eyeContainer's rotation: it includes look-up/look-down
                // and makes a face helmet roll, slip and return when the player looks away.
                mount = new HeadMount
                {
                    Position = FixedHeadFit + adjustment,
                    Rotation = Quaternion.identity
                };
                _headMounts.Add(head, mount);
            }
            ApplyHeadMount(visual, mount);
        }

        /// <summary>
        /// Runs before each camera renders, after animation has moved the head bones, so worn
        /// frames follow animated heads without lagging a frame. Visuals without a cached mount are
        /// skipped until PositionWornModel creates one.
        /// </summary>
        private void FollowAnimatedHeads(ScriptableRenderContext context, Camera camera)
        {
            foreach (GlassVisual visual in _visuals.Values)
            {
                HeadMount mount;
                if (visual.Frame != null && visual.HeadAnchor != null &&
                    _headMounts.TryGetValue(visual.HeadAnchor, out mount))
                    ApplyHeadMount(visual, mount);
            }
        }

        /// <summary>
        /// World pose is the head pose combined with the cached local mount. Scale is read from the
        /// live setting every call and clamped to 0.7..1.2.
        /// </summary>
        private void ApplyHeadMount(GlassVisual visual, HeadMount mount)
        {
            Transform head = visual.HeadAnchor;
            visual.Frame.transform.SetPositionAndRotation(
                head.TransformPoint(mount.Position),
                head.rotation * mount.Rotation);
            visual.Frame.transform.localScale = Vector3.one *
                Mathf.Clamp(_headScale.Value, 0.7f, 1.2f);
        }

        /// <summary>
        /// Ownership test used for local input and for every server command. The item must be held
        /// by exactly this player, marked held and not pocketed; a null player or item fails.
        /// </summary>
        private static bool OwnsItem(PlayerControllerB player, LaserGlassesItem item)
        {
            if (player == null || item == null) return false;
            // The held, unpocketed item is the proof that this player may use it.
            return item.playerHeldBy == player && item.isHeld && !item.isPocketed;
        }
        /// <summary>
        /// Blocks firing while the player is dead, in the terminal, typing in chat or has the quick
        /// menu open.
        /// </summary>
        private bool CanUseControls(PlayerControllerB player)
        {
            return player != null && !player.isPlayerDead && !player.inTerminalMenu && !player.isTypingChat &&
                (player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen);
        }

        /// <summary>
        /// Resolves the game's ActivateItem action once from the player's input settings and caches
        /// it. A failed lookup stays null and is retried on the next read.
        /// </summary>
        private static InputAction UseAction
        {
            get
            {
                if (_useAction != null) return _useAction;
                try
                {
                    IngamePlayerSettings settings = IngamePlayerSettings.Instance;
                    if (settings != null && settings.playerInput != null && settings.playerInput.actions != null)
                        _useAction = settings.playerInput.actions.FindAction("ActivateItem", false);
                }
                catch { _useAction = null; }
                return _useAction;
            }
        }
        /// <summary>
        /// When the game action exists, its pressed state alone decides. Otherwise any of these
        /// counts as pressed: the item's own use flag, the current mouse's left button, or the
        /// legacy input manager (checked only when no mouse device exists). An action that throws
        /// is dropped, so later calls use this fallback.
        /// </summary>
        private static bool IsUsePressed(LaserGlassesItem glasses)
        {
            InputAction action = UseAction;
            if (action != null)
            {
                try { return action.IsPressed(); } catch { _useAction = null; }
            }
            bool vanilla = glasses != null && glasses.UseButtonHeld;
            Mouse mouse = Mouse.current;
            bool direct = mouse != null && mouse.leftButton.isPressed;
            bool legacy = false;
            if (mouse == null) { try { legacy = Input.GetMouseButton(0); } catch { } }
            return vanilla || direct || legacy;
        }
        /// <summary>
        /// Picks the glasses the local player is using: the item remembered from callbacks first,
        /// then the held object, then the current slot. Each candidate must pass OwnsItem.
        /// </summary>
        private static LaserGlassesItem GetSelectedGlasses(PlayerControllerB player)
        {
            if (player == null) return null;
            if (_instance != null && OwnsItem(player, _instance._localEquippedItem))
                return _instance._localEquippedItem;
            LaserGlassesItem held = player.currentlyHeldObjectServer as LaserGlassesItem;
            if (OwnsItem(player, held)) return held;
            if (player.ItemSlots != null && player.currentItemSlot >= 0 && player.currentItemSlot < player.ItemSlots.Length)
            {
                LaserGlassesItem selected = player.ItemSlots[player.currentItemSlot] as LaserGlassesItem;
                if (OwnsItem(player, selected)) return selected;
            }
            return null;
        }
        // Automatic wear/unwear through OnEquip/OnUnequip.
        private void OnItemEquip(LaserGlassesItem item, bool equipped)
        {
            // On equip, marks the local copy worn and builds the visual at once. On unequip, it
            // first ends any held burst so the server gets a Stop, then clears the local worn
            // state, forgets the wear id so a re-equip sends Wear again, and sends Unwear.
            if (item == null || item.playerHeldBy == null || !item.playerHeldBy.IsOwner) return;
            ulong id = item.NetworkObjectId;
            if (equipped)
            {
                _localEquippedItem = item;
                ClientState cs = EnsureLocalCosmetics(item); cs.Worn = true; RefreshVisual(id, cs);
                Log.LogDebug("EQUIPPED: local glasses automatically placed on head, ID=" + id);
            }
            else
            {
                if (_localEquippedItem == item) _localEquippedItem = null;
                if (_wasHoldingFire && _lastHeldId == id) OnItemActivation(item, false);
                ClientState cs = null;
                if (_clients.TryGetValue(id, out cs)) { cs.Worn = false; cs.Warming = cs.Firing = false; RefreshVisual(id, cs); }
                _localEquippedItem = null;
                _lastWearId = ulong.MaxValue;
                SendCommand(Command.Unwear, id, Vector3.forward);
                Log.LogDebug("UNEQUIPPED: Laser Glasses ID=" + id);
            }
        }

        /// <summary>
        /// Gets or creates the client entry and marks it worn by the item's current holder. Callers
        /// must ensure playerHeldBy is set.
        /// </summary>
        private ClientState EnsureLocalCosmetics(LaserGlassesItem item)
        {
            ulong id = item.NetworkObjectId; ClientState cs;
            if (!_clients.TryGetValue(id, out cs)) _clients[id] = cs = new ClientState();
            cs.Owner = item.playerHeldBy.actualClientId; cs.Worn = true;
            return cs;
        }

        // Equipped-owner only. Vanilla ActivateItem routes LMB down/up through this.
        private void OnItemActivation(LaserGlassesItem item, bool down)
        {
            // Runs only for the local owner. Presses on unspawned items and presses blocked by UI
            // are ignored, but a release still goes through so a burst can end. A press for the
            // burst already held is ignored, which keeps this event and PollLocalInput from both
            // sending Start for one hold.
            if (item == null || item.playerHeldBy == null || !item.playerHeldBy.IsOwner) return;
            PlayerControllerB p = item.playerHeldBy;
            if (!_loggedFirstActivation)
            {
                _loggedFirstActivation = true;
                Log.LogDebug("Laser v" + ModVersion + " FIRST ACTIVATION - running assembly=" +
                    typeof(LaserRuntimeController).Assembly.Location + "; MVID=" +
                    typeof(LaserRuntimeController).Module.ModuleVersionId.ToString("N") +
                    "; down=" + down + "; net=" + (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening));
            }
            _localEquippedItem = item;
            if (item.NetworkObject == null || !item.NetworkObject.IsSpawned)
            {
                Log.LogWarning("Laser LMB ignored: item NetworkObject not spawned");
                return;
            }
            ulong id = item.NetworkObjectId;
            if (down && !CanUseControls(p)) { Log.LogWarning("Laser LMB blocked by game UI/player state"); return; }
            ClientState cs = EnsureLocalCosmetics(item); RefreshVisual(id, cs);

            if (down)
            {
                if (_wasHoldingFire && _lastHeldId == id) return;
                Vector3 aim = p.gameplayCamera != null ? p.gameplayCamera.transform.forward : p.transform.forward;
                // Start bursts on an explicit LMB direct edge. The polled input can
                // miss the first click because of input ordering.
                EnsureNetworkReady();
                _wasHoldingFire = true; _lastHeldId = id; _nextAim = 0f;
                _localBurstStarted = true;
                UpdatePrediction(id, true, p, aim);
                SendCommand(Command.Start, id, aim);
                Log.LogDebug("LMB DIRECT Start requested for Laser Glasses " + id);
            }
            else
            {
                // A release for another item, or with nothing held, does nothing. Stop is sent
                // only when a Start was sent for this hold.
                if (_lastHeldId != id || !_wasHoldingFire) return;
                _wasHoldingFire = false;
                _lastHeldId = ulong.MaxValue;
                if (!_localBurstStarted) return;
                _localBurstStarted = false;
                EnsureNetworkReady();
                SendCommand(Command.Stop, id, Vector3.forward);
                UpdatePrediction(id, false, p, Vector3.forward);
                Log.LogDebug("LMB DIRECT Stop requested for Laser Glasses " + id);
            }
        }

        /// <summary>
        /// Binds the handlers now if the network started listening since the last tick.
        /// </summary>
        private void EnsureNetworkReady()
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net != null && net.IsListening && _registeredNetwork != net) BindMessages(net);
        }

        // Polling fallback for the equipped owner; sends the same server commands.
        private void PollLocalInput()
        {
            // Runs every frame for the local player. It derives valid (an owned, spawned item),
            // allowed (valid and controls usable) and held (allowed and the button pressed). It
            // then reports Wear or Unwear when the valid item changes, ends the previous burst on
            // release or item switch, starts a burst on a new press, streams the aim, and advances
            // the local warmup and heat prediction.
            PlayerControllerB p = LocalPlayer;
            LaserGlassesItem heldGlasses = GetSelectedGlasses(p);
            // Do not call the native UseItemOnClient RPC; only the server commands
            // below drive the laser.
            bool valid = p != null && !p.isPlayerDead && heldGlasses != null &&
                OwnsItem(p, heldGlasses) &&
                heldGlasses.NetworkObject != null && heldGlasses.NetworkObject.IsSpawned;
            bool allowed = valid && CanUseControls(p);
            if (heldGlasses != null && !allowed)
                heldGlasses.ClearUseButton();
            ulong id = valid ? heldGlasses.NetworkObjectId : 0UL;
            bool held = allowed && IsUsePressed(heldGlasses);

            NetworkManager net = NetworkManager.Singleton;
            bool ready = net != null && net.IsListening;
            // When the valid item changes, the new one is marked worn locally and, if the network
            // is listening, Wear is sent. Once no valid item remains, Unwear is sent once for the
            // last one.
            if (valid && _lastWearId != id)
            {
                _lastWearId = id;
                ClientState cs = EnsureLocalCosmetics(heldGlasses);
                RefreshVisual(id, cs);
                if (ready) SendCommand(Command.Wear, id, Vector3.forward);
            }
            if (!valid && _lastWearId != ulong.MaxValue)
            {
                ulong previous = _lastWearId;
                _lastWearId = ulong.MaxValue;
                if (ready) SendCommand(Command.Unwear, previous, Vector3.forward);
            }
            // Rate-limited to once every 2 s, this log explains why a pressed button on unusable
            // glasses does nothing.
            if (!valid && heldGlasses != null && IsUsePressed(heldGlasses) &&
                Time.unscaledTime >= _nextInputDiagnostic)
            {
                _nextInputDiagnostic = Time.unscaledTime + 2f;
                Log.LogWarning("Laser cannot fire: active=" + (p != null && p.currentlyHeldObjectServer == heldGlasses) +
                    " isHeld=" + heldGlasses.isHeld + " holder=" + (heldGlasses.playerHeldBy != null ? heldGlasses.playerHeldBy.playerUsername : "null") +
                    " networkSpawned=" + (heldGlasses.NetworkObject != null && heldGlasses.NetworkObject.IsSpawned) +
                    " slot=" + (p != null ? p.currentItemSlot : -1));
            }

            // Logs only when permission changes or a new hold begins, not every frame.
            if (allowed != _lastInputValid || (held && !_wasHoldingFire))
            {
                _lastInputValid = allowed;
                Log.LogDebug("Laser input: valid=" + allowed + " held=" + held + " item=" + (heldGlasses != null ? heldGlasses.name : "null") +
                    " owner=" + (heldGlasses != null && p != null && heldGlasses.playerHeldBy == p) +
                    " selected=" + (p != null && heldGlasses != null && p.currentlyHeldObjectServer == heldGlasses) +
                    " slot=" + (p != null ? p.currentItemSlot : -1) + " networking=" + ready);
            }

            // Stop the previous burst when the button is released or the item changed.
            if (_wasHoldingFire)
            {
                // A release, or a hold that continues on a different item, ends the old burst.
                // Stop is sent for the old id, not the current one.
                if (!held || _lastHeldId != id)
                {
                    if (_lastHeldId != ulong.MaxValue)
                    {
                        if (_localBurstStarted)
                        {
                            if (ready) SendCommand(Command.Stop, _lastHeldId, Vector3.forward);
                            UpdatePrediction(_lastHeldId, false, p, Vector3.forward);
                        }
                        _localBurstStarted = false;
                    }
                }
            }
            if (held)
            {
                // A new hold, or a hold moved to a different item, starts a fresh burst in the
                // current camera direction. Resetting _nextAim makes the 10 Hz aim stream send
                // immediately.
                if (!_wasHoldingFire || _lastHeldId != id)
                {
                    Vector3 aim = p.gameplayCamera != null ? p.gameplayCamera.transform.forward : p.transform.forward;
                    _localBurstStarted = true;
                    if (ready) SendCommand(Command.Start, id, aim);
                    UpdatePrediction(id, true, p, aim);
                    _nextAim = 0f;
                }
            }
            // State for the next poll; _lastHeldId is ulong.MaxValue whenever the button is up.
            _wasHoldingFire = held; _lastHeldId = held ? id : ulong.MaxValue;

            // Send the current aim direction to the server at 10 Hz while held.
            if (held && _localBurstStarted && Time.unscaledTime >= _nextAim)
            {
                _nextAim = Time.unscaledTime + 0.1f;
                Vector3 aim = p.gameplayCamera != null ? p.gameplayCamera.transform.forward : p.transform.forward;
                if (ready) SendCommand(Command.Aim, id, aim);
                ClientState preview;
                // Only the local owner's own preview direction is updated here; other entries keep
                // the server's direction.
                if (_clients.TryGetValue(id, out preview) && preview.Owner == p.actualClientId)
                    preview.Direction = SafeDirection(aim);
            }
            if (allowed && _clients.TryGetValue(id, out ClientState st))
            {
                // The client switches from warming to firing on its own timer instead of waiting
                // for the server's Beam event, so beams and the loop sound start without a round
                // trip. The server's next state overwrites this.
                if (st.Warming && held && Time.time >= _localWarmupUntil && !st.Broken)
                {
                    st.Warming = false; st.Firing = true;
                    heldGlasses.SetFiringSound(true, st.Heat);
                    Log.LogDebug("Laser client prediction: FIRING loop sound and beams active, ID=" + id);
                }
                // Predict the same heat rate as the authoritative server state.
                if (st.Firing && held)
                    _localPredictedHeat += Time.deltaTime * Mathf.Clamp(_heatRate.Value, 1f, 3f);
                else
                    _localPredictedHeat = Mathf.Max(0f,
                        _localPredictedHeat - Mathf.Max(0f, _coolRate.Value) * Time.deltaTime);
                // The prediction sets the displayed heat only when offline, capped at the larger
                // of 1 and ForcedExplosionSeconds. With defaults, 3 s of firing predicts 3.6, and
                // cooling at 0.8 per second brings that back to 0 in 4.5 s.
                if (!ready) st.Heat = Mathf.Min(_localPredictedHeat, Mathf.Max(1f, _maxHeat.Value));
            }
        }

        /// <summary>
        /// Local optimistic state for a press (firing true) or a release. A press makes the entry
        /// warming, sets a warmup deadline clamped to 0.05..1.5 s and restarts prediction from the
        /// current heat. A release clears warming and firing. Both refresh the visual, the raised
        /// pose and the sounds.
        /// </summary>
        private void UpdatePrediction(ulong itemId, bool firing, PlayerControllerB player, Vector3 aim)
        {
            if (player == null) return;
            ClientState state;
            if (!_clients.TryGetValue(itemId, out state)) { state = new ClientState(); _clients[itemId] = state; }
            state.Owner = player.actualClientId; state.Worn = true;
            state.Warming = firing; state.Firing = false;
            state.Direction = SafeDirection(aim);
            if (!firing) state.CooldownEndTime = Time.time;
            if (firing)
            {
                _localWarmupUntil = Time.time + Mathf.Clamp(_warmup.Value, .05f, 1.5f);
                _localPredictedHeat = state.Heat;
            }
            RefreshVisual(itemId, state);
            ApplyRaisedPose(itemId, state.Owner, firing);
            LaserGlassesItem item = ItemFor(itemId);
            if (item != null)
            {
                if (firing) item.PlayWarmupSound();
                else item.SetFiringSound(false, state.Heat);
            }
        }

        /// <summary>
        /// Sends a command to the server. On a host it is processed directly under the local client
        /// id. On a client it is written as a byte, a ulong and three floats (21 bytes in a 48-byte
        /// buffer) and sent to the server id, reliable and sequenced, so Start, Aim and Stop keep
        /// their order. Without a listening network it warns once and does nothing.
        /// </summary>
        private void SendCommand(Command action, ulong id, Vector3 aim)
        {
            EnsureNetworkReady();
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening)
            {
                if (!_warnedMissingNetwork)
                {
                    _warnedMissingNetwork = true;
                    Log.LogWarning("Laser network is not listening yet. Local visual preview only.");
                }
                return;
            }
            if (net.IsServer) { ProcessCommand(net.LocalClientId, action, id, aim); return; }
            using (FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp))
            {
                w.WriteValueSafe((byte)action); w.WriteValueSafe(id);
                w.WriteValueSafe(aim.x); w.WriteValueSafe(aim.y); w.WriteValueSafe(aim.z);
                net.CustomMessagingManager.SendNamedMessage(CmdMessage, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Server handler. It drops messages from ids that are not connected, reads fields in the
        /// order SendCommand wrote them and rejects unknown command bytes. Short payloads make
        /// ReadValueSafe throw, and LogNetworkFault logs that.
        /// </summary>
        private void ReceivedCommand(ulong sender, FastBufferReader r)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || !net.ConnectedClientsIds.Contains(sender)) return;
            try
            {
                r.ReadValueSafe(out byte action); r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out float x); r.ReadValueSafe(out float y); r.ReadValueSafe(out float z);
                if (action < (byte)Command.Start || action > (byte)Command.Unwear) return;
                ProcessCommand(sender, (Command)action, id, new Vector3(x, y, z));
            }
            catch (Exception ex) { LogNetworkFault("command", ex); }
        }
        /// <summary>
        /// Malformed-message warnings share one limit: at most one every 3 s across all kinds.
        /// </summary>
        private void LogNetworkFault(string kind, Exception ex)
        {
            if (Time.unscaledTime < _nextNetworkFaultLog) return;
            _nextNetworkFaultLog = Time.unscaledTime + 3f;
            Log.LogWarning("Laser v" + ModVersion + " malformed " + kind + " message: " + ex.Message);
        }

        /// <summary>
        /// Server handling of every command. The sender must currently own the item, or the command
        /// is dropped; rejected Starts are logged. A state entry is created on the first accepted
        /// command, its owner follows the latest sender, and broken glasses ignore every command.
        /// Wear and Unwear broadcast a Wear event, Stop ends warmup or firing and broadcasts Beam,
        /// Start begins warmup only when idle, and Aim updates direction only during a burst.
        /// </summary>
        private void ProcessCommand(ulong sender, Command cmd, ulong itemId, Vector3 aim)
        {
            LaserGlassesItem item = ItemFor(itemId);
            PlayerControllerB player = PlayerFor(sender);
            if (!OwnsItem(player, item))
            {
                if (cmd == Command.Start)
                    Log.LogWarning("Laser start rejected: item=" + itemId + ", sender=" + sender +
                        ", player=" + (player != null ? player.playerUsername : "null") +
                        ", itemHolder=" + (item != null && item.playerHeldBy != null ? item.playerHeldBy.playerUsername : "null"));
                return;
            }
            GlassState state;
            if (!_server.TryGetValue(itemId, out state)) { state = new GlassState { Owner = sender }; _server.Add(itemId, state); }
            if (state.Broken) return;
            state.Owner = sender;

            if (cmd == Command.Wear)
            {
                if (!state.Worn)
                {
                    state.Worn = true;
                    BroadcastState(Event.Wear, itemId, state, Vector3.zero, false, 0, 0);
                    Log.LogDebug("Laser GLASSES WORN: item=" + itemId + " owner=" + sender);
                }
                return;
            }
            if (cmd == Command.Unwear)
            {
                state.Worn = false; state.Warming = false; state.Firing = false;
                BroadcastState(Event.Wear, itemId, state, Vector3.zero, false, 0, 0);
                return;
            }
            if (cmd == Command.Stop)
            {
                // Release ends warmup or firing.
                if (!state.Firing && !state.Warming) return;
                state.Warming = false; state.Firing = false;
                // No fixed cooldown: heat cooling is the release limit. Re-firing is
                // allowed immediately once the client receives this authoritative STOP.
                state.CooldownUntil = 0f;
                BroadcastState(Event.Beam, itemId, state, Vector3.zero, false, 0, 0);
                Log.LogDebug("Laser firing STOP: item=" + itemId);
                return;
            }
            if (player.isPlayerDead || !OwnsItem(player, item))
            {
                if (cmd == Command.Start) Log.LogWarning("Laser start rejected: item is not equipped");
                return;
            }
            if (cmd == Command.Start && !state.Firing && !state.Warming)
            {
                state.Worn = true; state.Warming = true; state.Firing = false;
                // Example: GestureWarmupSeconds 0.35 makes TickServer switch to firing 0.35 s
                // later; values outside 0.05..1.5 are clamped.
                state.WarmupUntil = Time.time + Mathf.Clamp(_warmup.Value, .05f, 1.5f);
                // Start counts as an aim update, so TickServer's 1 s aim timeout starts counting
                // from now.
                state.LastAim = Time.time; state.Direction = SafeDirection(aim);
                BroadcastState(Event.Wear, itemId, state, Vector3.zero, false, 0, 0);
                Log.LogDebug("Laser warmup START: item=" + itemId + " owner=" + sender);
            }
            else if (cmd == Command.Aim)
            {
                if (state.Firing || state.Warming) { state.Direction = SafeDirection(aim); state.LastAim = Time.time; }
            }
        }

        /// <summary>
        /// Cleans up an aim vector from the network or the camera. NaN, infinity, or a squared
        /// length outside 0.5..2 (a length of roughly 0.71 to 1.41) yields forward; anything else
        /// is normalised. A real camera forward has unit length and passes.
        /// </summary>
        private static Vector3 SafeDirection(Vector3 aim)
        {
            if (float.IsNaN(aim.x) || float.IsNaN(aim.y) || float.IsNaN(aim.z) ||
                float.IsInfinity(aim.x) || float.IsInfinity(aim.y) || float.IsInfinity(aim.z)) return Vector3.forward;
            if (aim.sqrMagnitude <= .5f || aim.sqrMagnitude >= 2f) return Vector3.forward;
            return aim.normalized;
        }

        /// <summary>
        /// Server simulation for each tracked item. dt is capped at 0.5 s, so a stall cannot add a
        /// huge heat step. Each entry is dropped if its item is gone or unworn if the owner lost
        /// it. A burst stops when no aim arrived for 1 s, and warmup turns into firing when due. A
        /// firing item heats, rolls for explosion, pulses damage and syncs about 8 times a second;
        /// otherwise it cools and syncs 4 times a second while worn.
        /// </summary>
        private void TickServer()
        {
            if (_server.Count == 0) return;
            float dt = Mathf.Clamp(Time.deltaTime, 0f, .5f);
            // Snapshot keys so cleanup cannot break the iteration.
            _serverKeys.Clear(); _serverKeys.AddRange(_server.Keys);
            foreach (ulong id in _serverKeys)
            {
                GlassState state;
                if (!_server.TryGetValue(id, out state)) continue;
                LaserGlassesItem item = ItemFor(id);
                PlayerControllerB owner = PlayerFor(state.Owner);
                if (item == null) { _server.Remove(id); continue; }
                if (!OwnsItem(owner, item))
                {
                    if (state.Firing || state.Worn || state.Warming)
                    {
                        state.Worn = false; state.Warming = false; state.Firing = false;
                        BroadcastState(Event.Wear, id, state, Vector3.zero, false, 0, 0);
                    }
                }
                // Clients send Aim at 10 Hz, so a full second without one means about ten missed
                // updates, and the burst is ended.
                if ((state.Firing || state.Warming) && Time.time - state.LastAim > 1f)
                {
                    state.Warming = false; state.Firing = false;
                    state.CooldownUntil = 0f;
                    BroadcastState(Event.Beam, id, state, Vector3.zero, false, 0, 0);
                }
                if (state.Warming && owner != null && Time.time >= state.WarmupUntil)
                {
                    state.Warming = false; state.Firing = true;
                    BroadcastState(Event.Beam, id, state, Vector3.zero, false, 0, 0);
                    Log.LogDebug("Laser firing START after raised-hand animation: item=" + id);
                }
                if (state.Firing && owner != null)
                {
                    state.Heat += dt * Mathf.Clamp(_heatRate.Value, 1.0f, 3.0f);
                    // forcedHeat is at least SafeSeconds + 0.5, so a ForcedExplosionSeconds at or below
                    // SafeSeconds still leaves a risk band. Reaching m always explodes.
                    float forcedHeat = Mathf.Max(_safeTime.Value + .5f, _maxHeat.Value);
                    if (state.Heat >= forcedHeat) { Explode(id, state, owner); continue; }
                    if (state.Heat > _safeTime.Value)
                    {
                        // The hazard rises with the square of how far heat is into the risk band.
                        // With defaults (safe 3, max 7, hazard 0.8), heat 5 gives x = 0.5 and hz =
                        // 0.2 per second, so one 60 fps frame explodes with probability 1 -
                        // e^(-0.2/60), about 0.33 percent.
                        float x = Mathf.InverseLerp(_safeTime.Value, Mathf.Max(_safeTime.Value + .5f, _maxHeat.Value), state.Heat);
                        float hz = Mathf.Clamp(_risk.Value, 0f, 10f) * x * x;
                        float chance = 1f - Mathf.Exp(-hz * dt);
                        if (UnityEngine.Random.value < chance) { Explode(id, state, owner); continue; }
                    }
                    if (Time.time >= state.NextDamage)
                    {
                        // Server is authoritative; hits are resolved every 0.25 seconds.
                        state.NextDamage = Time.time + .25f;
                        DamageBeamTarget(owner, state.Direction);
                    }
                    // While firing, state is rebroadcast every 0.12 s, so clients see heat rise
                    // about eight times a second.
                    if (Time.time >= state.NextSync) { state.NextSync = Time.time + .12f; BroadcastState(Event.Beam, id, state, Vector3.zero, false, 0, 0); }
                }
                else
                {
                    float oldHeat = state.Heat;
                    // Example: at CoolingPerSecond 0.8, heat 7 needs 8.75 s to reach 0. A negative
                    // rate is treated as 0.
                    state.Heat = Mathf.Max(0f, state.Heat - Mathf.Max(0f, _coolRate.Value) * dt);
                    // Stream continued cooling to clients at a low rate while worn.
                    if (state.Worn && oldHeat > 0f && Time.time >= state.NextSync)
                    {
                        state.NextSync = Time.time + .25f;
                        BroadcastState(Event.Beam, id, state, Vector3.zero, false, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Server hit resolution traces from the shooter's camera, not from the drawn eye points,
        /// so the hit matches the point the shooter aims at.
        /// </summary>
        private void DamageBeamTarget(PlayerControllerB shooter, Vector3 direction)
        {
            if (shooter.gameplayCamera == null) return;
            Vector3 origin = shooter.gameplayCamera.transform.position;
            ApplyBeamHit(shooter, TraceBeam(shooter, origin, direction));
        }

        /// <summary>
        /// Applies one traced hit. A player collider means PvP damage when it is enabled and the
        /// victim is alive. Otherwise a living, spawned enemy is hit at most once per
        /// EnemyHitInterval, and anything else is ignored. With the 1 s default and the 0.05 s
        /// slack, every fourth 0.25 s pulse lands, so a held beam hits about once a second.
        /// </summary>
        private void ApplyBeamHit(PlayerControllerB shooter, RaycastHit hit)
        {
            if (hit.collider == null) return;

            // Player bodies are PvP targets; the shooter's own colliders are already
            // excluded by TraceBeam.
            PlayerControllerB otherPlayer = hit.collider.GetComponentInParent<PlayerControllerB>();
            if (otherPlayer != null)
            {
                if (_pvpEnabled.Value && !otherPlayer.isPlayerDead)
                    DealServerAuthorizedPlayerDamage(otherPlayer);
                return;
            }

            // Enemies use the same physics hit but never PlayerControllerB damage.
            EnemyAI enemy = EnemyFor(hit.collider);
            if (enemy == null || enemy.isEnemyDead || enemy.NetworkObject == null || !enemy.NetworkObject.IsSpawned) return;

            EnemyExposure exposure = _enemyExposure.GetOrCreateValue(enemy);
            float hitInterval = Mathf.Clamp(_enemyHitInterval.Value, 0.25f, 10f);
            if (Time.time - exposure.LastHit < hitInterval - 0.05f) return;
            exposure.LastHit = Time.time;

            Vector3 dir = (hit.point - shooter.gameplayCamera.transform.position).normalized;
            // The hit is applied on the shooter's client, which reports it through
            // the game's own enemy hit path.
            SendEnemyMessage(EnemyHitKind, enemy.NetworkObject.NetworkObjectId, dir, shooter);
        }

        /// <summary>
        /// Sends an enemy hit to the shooter's own client. A host shooter is handled directly. For
        /// anyone else, kind, enemy id, direction and damage (25 bytes) are sent to that client
        /// only, and shooters no longer connected are skipped.
        /// </summary>
        private void SendEnemyMessage(byte kind, ulong enemyId, Vector3 dir, PlayerControllerB shooter)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || shooter == null) return;

            ulong targetClient = shooter.actualClientId;
            if (targetClient == net.LocalClientId)
            {
                HandleEnemyMessage(kind, enemyId, dir, EnemyDamage);
                return;
            }

            if (!net.ConnectedClientsIds.Contains(targetClient)) return;
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp))
            {
                writer.WriteValueSafe(kind);
                writer.WriteValueSafe(enemyId);
                writer.WriteValueSafe(dir.x);
                writer.WriteValueSafe(dir.y);
                writer.WriteValueSafe(dir.z);
                writer.WriteValueSafe(EnemyDamage);
                net.CustomMessagingManager.SendNamedMessage(EnemyMessage, targetClient, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Client handler. It accepts only messages from the server and reads fields in
        /// SendEnemyMessage's order.
        /// </summary>
        private void ReceivedEnemyMessage(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.IsServer || sender != NetworkManager.ServerClientId) return;
            try
            {
                reader.ReadValueSafe(out byte kind);
                reader.ReadValueSafe(out ulong enemyId);
                reader.ReadValueSafe(out float dx);
                reader.ReadValueSafe(out float dy);
                reader.ReadValueSafe(out float dz);
                reader.ReadValueSafe(out int force);
                HandleEnemyMessage(kind, enemyId, new Vector3(dx, dy, dz), force);
            }
            catch (Exception ex) { LogNetworkFault("enemy", ex); }
        }

        /// <summary>
        /// Damage per enemy hit, clamped to 1..20.
        /// </summary>
        private int EnemyDamage { get { return Mathf.Clamp(_enemyDamage.Value, 1, 20); } }

        /// <summary>
        /// Resolves the enemy id on the receiving machine. A missing, despawned or dead enemy, an
        /// unknown kind or a dead local player ends it. The damage from the network is clamped to
        /// 1..20 and the direction cleaned before use.
        /// </summary>
        private void HandleEnemyMessage(byte kind, ulong enemyId, Vector3 dir, int force)
        {
            NetworkManager net = NetworkManager.Singleton;
            NetworkObject netObj;
            if (net == null || net.SpawnManager == null ||
                !net.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out netObj) || netObj == null) return;
            EnemyAI enemy = netObj.GetComponent<EnemyAI>();
            if (enemy == null || enemy.isEnemyDead) return;
            try
            {
                if (kind == EnemyHitKind)
                {
                    // Hit as the local player so the game handles HP and death itself.
                    PlayerControllerB localP = LocalPlayer;
                    if (localP != null && !localP.isPlayerDead)
                        enemy.HitEnemyOnLocalClient(Mathf.Clamp(force, 1, 20), SafeDirection(dir), localP, true);
                }
            }
            catch (Exception ex) { LogNetworkFault("enemy " + kind + ": " + enemy.GetType().Name, ex); }
        }

        /// <summary>
        /// PvP damage is decided by the server and applied by the victim's own client: directly on
        /// the host, otherwise through a 4-byte damage message to that client only. With the
        /// default 6 per pulse, four pulses a second deal 24 HP per second to a player held in the
        /// beam.
        /// </summary>
        private void DealServerAuthorizedPlayerDamage(PlayerControllerB victim)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || victim == null || victim.isPlayerDead) return;
            int damage = Mathf.Clamp(_pvpDamage.Value, 1, 20);
            if (victim.actualClientId == net.LocalClientId)
            {
                if (LocalPlayer != null && !LocalPlayer.isPlayerDead)
                    LocalPlayer.DamagePlayer(damage, true, true, CauseOfDeath.Unknown);
                return;
            }
            if (!net.ConnectedClientsIds.Contains(victim.actualClientId)) return;
            using (FastBufferWriter writer = new FastBufferWriter(8, Allocator.Temp))
            {
                writer.WriteValueSafe(damage);
                net.CustomMessagingManager.SendNamedMessage(HitMessage, victim.actualClientId, writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Client side of PvP. Only messages from the server are accepted, and damage outside 1..20
        /// is ignored.
        /// </summary>
        private void ReceivedPlayerHit(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.IsServer || sender != NetworkManager.ServerClientId) return;
            try
            {
                reader.ReadValueSafe(out int damage);
                PlayerControllerB local = LocalPlayer;
                if (local != null && !local.isPlayerDead && damage >= 1 && damage <= 20)
                    local.DamagePlayer(damage, true, true, CauseOfDeath.Unknown);
            }
            catch (Exception ex) { LogNetworkFault("player hit", ex); }
        }

        /// <summary>
        /// Server resolution of an overheat. The item becomes broken and unworn, and every later
        /// command is refused. Death is rolled against DeathProbability. A survivor keeps 1 to 10
        /// percent, rounded up, of the largest of 100, the configured reference and current health;
        /// blindness lasts 20 to 90 s. Example: a roll of 4 gives 4 HP at reference 100, or 6 HP
        /// with 150 current health. The explosion point is 1.55 m above the victim's feet.
        /// </summary>
        private void Explode(ulong id, GlassState s, PlayerControllerB victim)
        {
            s.Broken = true; s.Worn = false; s.Warming = false; s.Firing = false;
            bool dead = UnityEngine.Random.value < Mathf.Clamp01(_deathChance.Value);
            int pct = UnityEngine.Random.Range(1, 11);
            int reference = Mathf.Max(100, Mathf.Max(_referenceMaxHealth.Value, victim.health));
            int hp = Mathf.Max(1, Mathf.CeilToInt(reference * (pct / 100f)));
            int blind = UnityEngine.Random.Range(20, 91);
            BroadcastState(Event.Explosion, id, s, victim.transform.position + Vector3.up * 1.55f, dead, hp, blind);
            // On the authoritative host, victim is the local player. BroadcastState's own
            // local echo does not apply the result, so apply it once, directly.
            if (NetworkManager.Singleton.LocalClientId == s.Owner) ApplyExplosion(dead, hp, blind);
            Log.LogInfo("Laser Glasses exploded (" + id + "). Dead=" + dead + ", HP=" + hp + ", blind=" + blind + "s");
        }
        /// <summary>
        /// Applies an explosion to the local player only. A survivor's health is lowered to the
        /// target HP, not by a fixed amount: at 80 health and a target of 4 the damage is 76, and
        /// at or below the target there is none. Blindness is clamped to 20..90 s and starts the
        /// blur and overlay.
        /// </summary>
        private void ApplyExplosion(bool dead, int hp, int blindness)
        {
            PlayerControllerB p = LocalPlayer; if (p == null || p.isPlayerDead) return;
            if (dead) p.KillPlayer(Vector3.zero);
            else
            {
                int damage = Mathf.Max(0, p.health - Mathf.Max(1, hp));
                if (damage > 0) p.DamagePlayer(damage, true, true, CauseOfDeath.Unknown);
                _blindedUntil = Time.unscaledTime + Mathf.Clamp(blindness, 20, 90);
            }
        }

        /// <summary>
        /// Server broadcast. It first applies the state locally as if received (fromServer false),
        /// so the host's own view updates without a message. It then sends to all clients unless
        /// the host is alone, and the writer is disposed in finally even if sending throws.
        /// </summary>
        private void BroadcastState(Event eventType, ulong itemId, GlassState s, Vector3 boom, bool dead, int hp, int blindness)
        {
            UpdateLocalState(eventType, itemId, s.Owner, s.Worn, s.Warming, s.Firing, s.Broken, s.Heat, s.Direction, boom, dead, hp, blindness, false,
                Mathf.Max(0f, s.CooldownUntil - Time.time));
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.ConnectedClientsIds.Count <= 1) return;
            FastBufferWriter w = new FastBufferWriter(128, Allocator.Temp);
            try
            {
                WriteState(ref w, eventType, itemId, s, boom, dead, hp, blindness);
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(StateMessage, w, NetworkDelivery.ReliableSequenced);
            }
            finally { w.Dispose(); }
        }
        /// <summary>
        /// Sends the same payload to one client, without explosion data; used for join snapshots.
        /// </summary>
        private void SendStateToClient(Event eventType, ulong itemId, GlassState s, ulong clientId)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) return;
            FastBufferWriter w = new FastBufferWriter(128, Allocator.Temp);
            try { WriteState(ref w, eventType, itemId, s, Vector3.zero, false, 0, 0); net.CustomMessagingManager.SendNamedMessage(StateMessage, clientId, w, NetworkDelivery.ReliableSequenced); }
            finally { w.Dispose(); }
        }
        /// <summary>
        /// Wire layout shared with ReceivedState: event byte, item id, owner, four flags, heat,
        /// remaining cooldown, direction, explosion point, dead flag, HP and blindness. The writer
        /// and the reader must change together.
        /// </summary>
        private static void WriteState(ref FastBufferWriter w, Event eventType, ulong itemId, GlassState s, Vector3 boom, bool dead, int hp, int blindness)
        {
            w.WriteValueSafe((byte)eventType); w.WriteValueSafe(itemId); w.WriteValueSafe(s.Owner);
            w.WriteValueSafe(s.Worn); w.WriteValueSafe(s.Warming); w.WriteValueSafe(s.Firing); w.WriteValueSafe(s.Broken);
            w.WriteValueSafe(s.Heat); w.WriteValueSafe(Mathf.Max(0f, s.CooldownUntil - Time.time));
            w.WriteValueSafe(s.Direction.x); w.WriteValueSafe(s.Direction.y); w.WriteValueSafe(s.Direction.z);
            w.WriteValueSafe(boom.x); w.WriteValueSafe(boom.y); w.WriteValueSafe(boom.z);
            w.WriteValueSafe(dead); w.WriteValueSafe(hp); w.WriteValueSafe(blindness);
        }

        /// <summary>
        /// Client handler. It accepts only the server's messages and never runs on the server,
        /// whose local echo already applied the state. Unknown events, non-finite heat and a NaN
        /// cooldown are dropped.
        /// </summary>
        private void ReceivedState(ulong sender, FastBufferReader r)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || sender != NetworkManager.ServerClientId || net.IsServer) return;
            try
            {
                r.ReadValueSafe(out byte eventType); if (eventType < (byte)Event.Wear || eventType > (byte)Event.Explosion) return;
                r.ReadValueSafe(out ulong itemId); r.ReadValueSafe(out ulong owner);
                r.ReadValueSafe(out bool worn); r.ReadValueSafe(out bool warming); r.ReadValueSafe(out bool firing); r.ReadValueSafe(out bool broken);
                r.ReadValueSafe(out float heat); r.ReadValueSafe(out float cooldown);
                r.ReadValueSafe(out float dx); r.ReadValueSafe(out float dy); r.ReadValueSafe(out float dz);
                r.ReadValueSafe(out float bx); r.ReadValueSafe(out float by); r.ReadValueSafe(out float bz);
                r.ReadValueSafe(out bool dead); r.ReadValueSafe(out int hp); r.ReadValueSafe(out int blindness);
                if (float.IsNaN(heat) || float.IsInfinity(heat) || float.IsNaN(cooldown)) return;
                UpdateLocalState((Event)eventType, itemId, owner, worn, warming, firing, broken, heat,
                    new Vector3(dx, dy, dz), new Vector3(bx, by, bz), dead, hp, blindness, true,
                    cooldown);
            }
            catch (Exception ex) { LogNetworkFault("state", ex); }
        }

        /// <summary>
        /// Copies an authoritative state into the client entry, creating it if needed. Sounds
        /// change only when firing or warming flips, or on an explosion, and a broken state shows
        /// the broken model. Predicted heat is synced only from server messages for the local
        /// owner. The raised pose follows warming or firing, and the visual is refreshed only on
        /// Wear and Explosion events.
        /// </summary>
        private void UpdateLocalState(Event kind, ulong itemId, ulong owner, bool worn, bool warming, bool firing,
            bool broken, float heat, Vector3 direction, Vector3 boom, bool dead, int hp, int blind, bool fromServer, float cooldownRemaining = 0f)
        {
            ClientState cs;
            if (!_clients.TryGetValue(itemId, out cs)) { cs = new ClientState(); _clients.Add(itemId, cs); }
            bool wasFiring = cs.Firing, wasWarming = cs.Warming;
            cs.Owner = owner; cs.Worn = worn; cs.Warming = warming; cs.Firing = firing; cs.Broken = broken;
            cs.Heat = heat; cs.Direction = direction; cs.CooldownRemaining = cooldownRemaining;
            cs.CooldownEndTime = Time.time + cooldownRemaining;
            if (fromServer && owner == (LocalPlayer != null ? LocalPlayer.actualClientId : ulong.MaxValue)) _localPredictedHeat = heat;
            if (wasFiring != firing || wasWarming != warming || kind == Event.Explosion)
            {
                LaserGlassesItem item = ItemFor(itemId);
                if (item != null)
                {
                    if (warming && !broken) item.PlayWarmupSound();
                    else item.SetFiringSound(firing && !broken, heat);
                    if (kind == Event.Explosion) item.PlayExplosionSound();
                }
            }
            if (broken) { LaserGlassesItem item = ItemFor(itemId); if (item != null) item.ShowBrokenModel(); }
            if (kind == Event.Explosion)
            {
                // The authoritative state may arrive from the server for the local
                // victim. Stop local optimistic LMB state immediately so the next
                // press starts a fresh Warmup -> Fire -> Cooldown sequence instead
                // of being ignored against a stale _wasHoldingFire/_lastHeldId pair.
                if (owner == (LocalPlayer != null ? LocalPlayer.actualClientId : ulong.MaxValue))
                {
                    _localBurstStarted = false; _wasHoldingFire = false; _lastHeldId = ulong.MaxValue;
                }
                SpawnExplosion(boom);
                // Only a server message applies the damage here. The host's own explosion is
                // applied in Explode, so it cannot be applied twice.
                if (fromServer && NetworkManager.Singleton.LocalClientId == owner) ApplyExplosion(dead, hp, blind);
            }
            ApplyRaisedPose(itemId, owner, worn && (warming || firing) && !broken);
            // Repositioning is event-driven here; the render-time follow keeps the
            // frame on the animated head bone.
            if (kind == Event.Wear || kind == Event.Explosion) RefreshVisual(itemId, cs);
        }

        /// <summary>
        /// Sets or clears the game's reelingUp animator bool for the wearer; when the raise-pose
        /// setting is off, every request becomes a clear. Nothing happens when the request matches
        /// the recorded state, when the player or animator is missing, or when the animator lacks
        /// that bool (warned once). _posedItems changes only when the bool was actually set.
        /// </summary>
        private void ApplyRaisedPose(ulong itemId, ulong ownerId, bool raised)
        {
            if (_raisePose == null || !_raisePose.Value) raised = false;
            bool active = _posedItems.Contains(itemId); if (raised == active) return;
            // Clearing the pose also looks up dead players so their animator is reset.
            PlayerControllerB p = raised ? PlayerFor(ownerId) : PlayerForAny(ownerId);
            if (p == null || p.playerBodyAnimator == null) return;
            if (!p.playerBodyAnimator.parameters.Any(x => x.name == "reelingUp" && x.type == AnimatorControllerParameterType.Bool))
            {
                if (!_missingPoseWarningShown)
                {
                    _missingPoseWarningShown = true;
                    Log.LogWarning("No vanilla reelingUp pose parameter on animator; first-person charge/glow is still available. A precise hand-to-temple pose requires a separate animation clip.");
                }
                return;
            }
            p.playerBodyAnimator.SetBool("reelingUp", raised);
            if (raised) _posedItems.Add(itemId); else _posedItems.Remove(itemId);
        }
        /// <summary>
        /// Clears a recorded pose using the owner stored in _clients, even for dead players. The id
        /// is forgotten even when the player can no longer be found.
        /// </summary>
        private void ResetPose(ulong itemId)
        {
            if (!_posedItems.Contains(itemId)) return;
            ClientState state; if (_clients.TryGetValue(itemId, out state))
            {
                PlayerControllerB p = PlayerForAny(state.Owner);
                if (p != null && p.playerBodyAnimator != null && p.playerBodyAnimator.parameters.Any(x => x.name == "reelingUp" && x.type == AnimatorControllerParameterType.Bool))
                    p.playerBodyAnimator.SetBool("reelingUp", false);
            }
            _posedItems.Remove(itemId);
        }

        /// <summary>
        /// Builds or refreshes the worn visual. An unworn or broken state destroys it; otherwise a
        /// living wearer with a head is required. An existing visual is kept and only repositioned
        /// when every part exists and it is still on the same head and player, and is rebuilt
        /// otherwise. New frames go on layer 0 with shadows off. The beams' first-person flag is
        /// fixed at creation and is true only for the local player.
        /// </summary>
        private void RefreshVisual(ulong id, ClientState state)
        {
            if (!state.Worn || state.Broken)
            {
                GlassVisual old; if (_visuals.TryGetValue(id, out old)) { DestroyVisual(old); _visuals.Remove(id); }
                return;
            }
            PlayerControllerB player = PlayerFor(state.Owner); if (player == null || player.isPlayerDead) return;
            Transform head = GetHead(player);
            if (head == null) { if (_warnedMissingHead.Add(state.Owner)) Log.LogWarning("VANTA WEARABLE: waiting for animated head bone, owner=" + state.Owner); return; }
            _warnedMissingHead.Remove(state.Owner);
            GlassVisual v;
            if (_visuals.TryGetValue(id, out v))
            {
                if (v.Frame != null && v.HeadAnchor == head && v.Frame.transform.parent == player.transform &&
                    v.Left != null && v.Right != null && v.LeftAura != null && v.RightAura != null &&
                    v.LeftGlow != null && v.RightGlow != null && v.LeftImpact != null)
                {
                    PositionWornModel(player, v); return;
                }
                DestroyVisual(v); _visuals.Remove(id);
            }
            v = new GlassVisual();
            v.HeadAnchor = head;
            v.Frame = new GameObject("LaserGlasses_VANTA_WornOnVisor");
            v.Frame.transform.SetParent(player.transform, false);
            ProceduralModel.BuildGlasses(v.Frame.transform, 1f, false);
            PositionWornModel(player, v);
            SetLayerOnHierarchy(v.Frame.transform, 0);
            v.WornRenderers = v.Frame.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in v.WornRenderers) renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            v.FrameVisible = true;
            SetWornVisibility(v, player);
            bool firstPerson = player == LocalPlayer;
            v.Left = ProceduralModel.MakeBeam("VX8_LeftEye_LaserCore", false, firstPerson);
            v.Right = ProceduralModel.MakeBeam("VX8_RightEye_LaserCore", false, firstPerson);
            v.LeftAura = ProceduralModel.MakeBeam("VX8_LeftEye_LaserAura", true, firstPerson);
            v.RightAura = ProceduralModel.MakeBeam("VX8_RightEye_LaserAura", true, firstPerson);
            v.LeftGlow = ProceduralModel.MakeGlow("VX8_LeftEye_EmitterGlow");
            v.RightGlow = ProceduralModel.MakeGlow("VX8_RightEye_EmitterGlow");
            v.LeftImpact = ProceduralModel.MakeImpact("VX8_LeftEye_Impact");
            // DrawBeams first rechecks the head and parent half a second after creation.
            v.NextAnchorCheck = Time.time + .5f;
            _visuals.Add(id, v);
            Log.LogDebug("VANTA WEARABLE CREATED owner=" + state.Owner + " item=" + id +
                " head=" + head.name + " cameraDist=" + (player.gameplayCamera != null ? Vector3.Distance(player.gameplayCamera.transform.position, head.position).ToString("F2") : "none") +
                " worldPosition=" + v.Frame.transform.position + " rootLayer=" + v.Frame.layer + " renderers=" + v.WornRenderers.Length + " shownOnThisClient=" + v.FrameVisible);
        }

        /// <summary>
        /// Start point of one beam; the left eye uses the negative side. The local first-person
        /// wearer fires from 4 cm beside and 1.2 cm below the camera. Others fire from fixed points
        /// on the worn frame, or from offsets off the head when there is no frame.
        /// </summary>
        private static Vector3 EyePoint(PlayerControllerB wearer, GlassVisual visual, bool left, bool firstPerson)
        {
            float side = left ? -1f : 1f;
            if (firstPerson && wearer == LocalPlayer)
            {
                // Do not require a mounted head bone: in first person the beams
                // start from the local camera.
                Transform cam = wearer.gameplayCamera.transform;
                return cam.position + cam.right * (side * .04f) - cam.up * .012f;
            }
            if (visual.Frame != null)
                return visual.Frame.transform.TransformPoint(new Vector3(side * ProceduralModel.EyeHalfSpacing, .001f, ProceduralModel.EyeEmitterZ));
            Transform head = GetHead(wearer);
            return head.position + head.right * (side * ProceduralModel.EyeHalfSpacing) + head.forward * .27f - head.up * .084f;
        }

        /// <summary>
        /// True only for the local player's own enabled, active gameplay camera while no emote
        /// camera is showing.
        /// </summary>
        private static bool IsLocalFirstPersonView(PlayerControllerB wearer)
        {
            if (wearer == null || wearer != LocalPlayer || wearer.gameplayCamera == null) return false;
            // Not first person while an emote camera owns the screen.
            if (IsEmoteCameraActive()) return false;
            Camera cam = wearer.gameplayCamera;
            return cam.enabled && cam.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Looks up an optional emote mod's third-person camera by type name once. If the type is
        /// absent, the field stays null and the answer is false.
        /// </summary>
        private static bool IsEmoteCameraActive()
        {
            if (!_emoteCameraResolved)
            {
                _emoteCameraResolved = true;
                Type tpType = AccessTools.TypeByName("TooManyEmotes.Patches.ThirdPersonEmoteController");
                if (tpType != null) _emoteCameraField = AccessTools.Field(tpType, "emoteCamera");
            }
            Camera cam = _emoteCameraField?.GetValue(null) as Camera;
            return cam != null && cam.isActiveAndEnabled;
        }

        /// <summary>
        /// Touches the worn frame's renderers only when the computed state differs from
        /// FrameVisible, so they are not rewritten every frame.
        /// </summary>
        private void SetWornVisibility(GlassVisual visual, PlayerControllerB wearer)
        {
            if (visual == null || visual.Frame == null || wearer == null) return;
            // The worn frame is shown only when it is mounted on a head and is not
            // seen through the wearer's own first-person camera.
            bool shown = visual.HeadAnchor != null && _headMounts.TryGetValue(visual.HeadAnchor, out _) &&
                !IsLocalFirstPersonView(wearer);
            if (visual.FrameVisible == shown) return;
            if (visual.WornRenderers != null)
                foreach (Renderer renderer in visual.WornRenderers)
                    if (renderer != null) renderer.enabled = shown;
            visual.FrameVisible = shown;
        }

        // Resolves the enemy that owns a collider, through its collision detector when present.
        private static EnemyAI EnemyFor(Collider collider)
        {
            if (collider == null) return null;
            EnemyAICollisionDetect detect = collider.GetComponentInParent<EnemyAICollisionDetect>();
            return detect != null && detect.mainScript != null ? detect.mainScript
                : collider.GetComponentInParent<EnemyAI>();
        }

        /// <summary>
        /// Returns the nearest qualifying hit within LaserRange, or a default hit whose collider is
        /// null. Triggers are included in the query so enemy trigger hitboxes count, while other
        /// triggers, the wearer's own colliders and any glasses are skipped. The server uses it for
        /// damage, and every client uses it for drawing.
        /// </summary>
        private static RaycastHit TraceBeam(PlayerControllerB wearer, Vector3 origin, Vector3 direction)
        {
            // Ignore Raycast (2) and UI (5) layers, plus scan nodes.
            int mask = ~(36 | LayerMask.GetMask("ScanNode"));
            int count = Physics.RaycastNonAlloc(origin, direction, BeamHits, LaserRange, mask,
                QueryTriggerInteraction.Collide);
            RaycastHit[] hits = BeamHits;
            // A full buffer may have dropped hits, so the cast is repeated with an allocating call
            // that returns all of them.
            if (count == BeamHits.Length)
            {
                hits = Physics.RaycastAll(origin, direction, LaserRange, mask, QueryTriggerInteraction.Collide);
                count = hits.Length;
            }
            RaycastHit selected = default(RaycastHit);
            float closest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = hits[i];
                Collider collider = candidate.collider;
                if (collider == null || candidate.distance >= closest) continue;
                // Skip the wearer's own colliders and any laser glasses.
                if (collider.GetComponentInParent<PlayerControllerB>() == wearer ||
                    collider.GetComponentInParent<LaserGlassesItem>() != null) continue;
                // Triggers only stop the beam when they belong to an enemy.
                if (collider.isTrigger && EnemyFor(collider) == null) continue;
                selected = candidate;
                closest = candidate.distance;
            }
            return selected;
        }

        /// <summary>
        /// Draws one two-point beam. In first person the start moves forward by up to 10 cm, or 40
        /// percent of the length when that is shorter: a 0.2 m beam starts 8 cm along and shows
        /// 0.12 m. Beams shorter than 8 cm after that are hidden, and the first-person fade is
        /// retuned every eighth frame.
        /// </summary>
        private static void SetRay(LineRenderer ray, bool active, Vector3 start, Vector3 end, float pulse,
            bool firstPerson)
        {
            if (ray == null) return;
            // In first person, move the start slightly forward along the beam.
            if (firstPerson)
            {
                Vector3 towards = end - start;
                float length = towards.magnitude;
                if (length > .001f) start += towards / length * Mathf.Min(.10f, length * .4f);
            }
            float visibleDistance = Vector3.Distance(start, end);
            bool show = active && visibleDistance >= .08f;
            ray.enabled = show;
            if (!show) return;
            ray.widthMultiplier = pulse;
            if (firstPerson && Time.frameCount % 8 == 0)
                ProceduralModel.TuneFirstPersonFade(ray, visibleDistance);
            // Two-point line from the emitter to the hit point.
            ray.SetPosition(0, start); ray.SetPosition(1, end);
        }

        /// <summary>
        /// Shows or hides one emitter glow, positioning and scaling it only while it is active.
        /// </summary>
        private static void SetEyeGlow(GameObject glow, bool active, Vector3 position, float radius)
        {
            if (glow == null)
                return;
            if (glow.activeSelf != active)
                glow.SetActive(active);
            if (!active)
                return;
            glow.transform.position = position;
            glow.transform.localScale = Vector3.one * radius;
        }

        /// <summary>
        /// Drives the impact effect. When inactive, it resets burst timing and the remembered
        /// collider, so the next contact counts as new. The flash sits 1.2 cm off the surface,
        /// faces the camera and scales with distance (10 m gives 0.12, clamped to 0.045..0.16),
        /// times pulse. Sparks and scorches are limited to one burst per 75 ms on the same
        /// collider.
        /// </summary>
        private static void SetImpact(LaserContact impact, bool active, RaycastHit hit, Vector3 direction, float pulse)
        {
            if (impact == null || impact.Root == null) return;
            if (impact.Flash.activeSelf != active) impact.Flash.SetActive(active);
            if (!active) { impact.NextBurst = 0f; impact.LastCollider = null; return; }
            Vector3 normal = hit.normal.sqrMagnitude > .01f ? hit.normal : -direction;
            Vector3 point = hit.point + normal * .012f;
            Transform flash = impact.Flash.transform;
            flash.position = point;
            Camera camera = LocalPlayer != null ? LocalPlayer.gameplayCamera : Camera.main;
            float distance = camera != null ? Vector3.Distance(camera.transform.position, point) : 4f;
            if (camera != null) flash.rotation = camera.transform.rotation;
            flash.localScale = Vector3.one * Mathf.Clamp(distance * .012f, .045f, .16f) * pulse;
            if (impact.LastCollider == hit.collider && Time.time < impact.NextBurst) return;
            bool newImpact = impact.LastCollider != hit.collider;
            impact.LastCollider = hit.collider; impact.NextBurst = Time.time + .075f;
            bool enemy = EnemyFor(hit.collider) != null;
            // Scorches go only on static world geometry, not on enemies, rigidbodies, players or
            // grabbable items. On the same collider, a new mark needs 6 cm of travel from the last
            // one (0.0036 squared).
            if (!enemy && hit.collider.attachedRigidbody == null &&
                hit.collider.GetComponentInParent<PlayerControllerB>() == null &&
                hit.collider.GetComponentInParent<GrabbableObject>() == null &&
                (newImpact || (impact.LastScorch - hit.point).sqrMagnitude >= .0036f))
            {
                ProceduralModel.PlaceScorch(hit.point, normal);
                impact.LastScorch = hit.point;
            }
            // Builds a tangent basis around the normal. The reference axis switches to right when
            // the normal is nearly vertical, so the cross product never collapses.
            Vector3 tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) < .9f ? Vector3.up : Vector3.right).normalized;
            Vector3 bitangent = Vector3.Cross(normal, tangent);
            // Four sparks per burst, spread around the normal at rotating angles with rising
            // speed, size and lifetime; enemy hits get a redder colour.
            for (int i = 0; i < 4; i++)
            {
                float angle = Time.time * 17f + i * 2.4f;
                Vector3 sideways = tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle);
                var sparkParams = new ParticleSystem.EmitParams
                {
                    position = point,
                    velocity = normal * (.8f + i * .55f) + sideways * (.65f + i * .35f),
                    startSize = (enemy ? .025f : .019f) + i * .003f,
                    startLifetime = .10f + i * .035f,
                    startColor = enemy ? new Color32(255, 82, 62, 255) : new Color32(255, 204, 111, 255)
                };
                impact.Sparks.Emit(sparkParams, 1);
            }
        }
        private static void HideBeamVisual(GlassVisual v)
        {
            // Hide beams, emitter glows and the impact effect.
            SetRay(v.Left, false, Vector3.zero, Vector3.zero, 1f, false);
            SetRay(v.Right, false, Vector3.zero, Vector3.zero, 1f, false);
            SetRay(v.LeftAura, false, Vector3.zero, Vector3.zero, 1f, false);
            SetRay(v.RightAura, false, Vector3.zero, Vector3.zero, 1f, false);
            SetEyeGlow(v.LeftGlow, false, Vector3.zero, 0f);
            SetEyeGlow(v.RightGlow, false, Vector3.zero, 0f);
            SetImpact(v.LeftImpact, false, default(RaycastHit), Vector3.forward, 1f);
        }
        /// <summary>
        /// Per-frame client rendering for every tracked item. Unworn or broken entries only clear
        /// their pose. For the rest, missing visuals are built, heads are rechecked every 0.5 s,
        /// the frame is repositioned and its visibility updated. Without a wearer camera,
        /// everything beam-related is hidden. Warming shows only the emitter glows; firing also
        /// traces, draws both beams to one hit point and places the impact.
        /// </summary>
        private void DrawBeams()
        {
            _clientKeys.Clear();
            _clientKeys.AddRange(_clients.Keys);
            foreach (ulong id in _clientKeys)
            {
                ClientState st;
                if (!_clients.TryGetValue(id, out st)) continue;
                if (!st.Worn || st.Broken) { ResetPose(id); continue; }
                if (!_visuals.ContainsKey(id)) RefreshVisual(id, st);
                GlassVisual v;
                if (!_visuals.TryGetValue(id, out v)) continue;
                PlayerControllerB wearer = PlayerFor(st.Owner);
                // This low-rate guard recreates the visual only when the attachment or
                // head really changes, not every render frame.
                if (wearer != null && Time.time >= v.NextAnchorCheck)
                {
                    v.NextAnchorCheck = Time.time + .5f;
                    Transform currentHead = GetHead(wearer);
                    if (v.Frame == null || v.HeadAnchor != currentHead ||
                        (v.Frame != null && v.Frame.transform.parent != wearer.transform))
                    {
                        RefreshVisual(id, st);
                        if (!_visuals.TryGetValue(id, out v)) continue;
                    }
                }
                if (wearer != null)
                {
                    PositionWornModel(wearer, v);
                    SetWornVisibility(v, wearer);
                }
                if (wearer == null || wearer.gameplayCamera == null) { HideBeamVisual(v); continue; }
                ApplyRaisedPose(id, st.Owner, st.Warming || st.Firing);
                LaserGlassesItem drawItem = ItemFor(id);
                if (drawItem != null && st.Firing) drawItem.UpdateFireAudio(st.Heat, _safeTime.Value, _maxHeat.Value);
                // heatWarn is 0 at SafeSeconds and 1 at the forced point; with defaults, heat 5
                // gives 0.5. The pulse then swings beam width by up to 12 percent, faster as heat
                // rises (7 to 14 rad/s).
                float heatWarn = Mathf.InverseLerp(_safeTime.Value, Mathf.Max(_safeTime.Value + .5f, _maxHeat.Value), st.Heat);
                // Subtle heat warning on the beam only, after safe time.
                float visualPulse = st.Firing && st.Heat > _safeTime.Value
                    ? 1f + .12f * heatWarn * Mathf.Sin(Time.time * Mathf.Lerp(7f, 14f, heatWarn)) : 1f;
                bool show = st.Warming || st.Firing;
                if (!show)
                {
                    HideBeamVisual(v);
                    continue;
                }

                bool firstPerson = IsLocalFirstPersonView(wearer);
                // In first person the live camera forward is used, so the beam tracks the view
                // without waiting for the 10 Hz aim; other wearers use the last broadcast
                // direction.
                Vector3 aim = firstPerson ? wearer.gameplayCamera.transform.forward.normalized
                    : SafeDirection(st.Direction);
                Vector3 leftEye = EyePoint(wearer, v, true, firstPerson);
                Vector3 rightEye = EyePoint(wearer, v, false, firstPerson);
                Vector3 origin = wearer.gameplayCamera.transform.position;
                // Only firing traces. During warmup the contact is empty and the beams stay
                // hidden.
                RaycastHit contact = st.Firing ? TraceBeam(wearer, origin, aim) : default(RaycastHit);
                bool hasContact = contact.collider != null;
                // Center the visible ray on the actual world-space camera trace.
                Vector3 hit = hasContact ? contact.point : origin + aim * LaserRange;
                if (wearer == LocalPlayer && st.Firing && Time.unscaledTime >= _nextBeamDiagnostic)
                {
                    _nextBeamDiagnostic = Time.unscaledTime + 8f;
                    Log.LogDebug("Laser centered trace: " + Vector3.Distance(origin, hit).ToString("F2") +
                        "m; " + (hasContact ? contact.collider.name : "open space"));
                }
                SetRay(v.Left, st.Firing, leftEye, hit, visualPulse, firstPerson);
                SetRay(v.Right, st.Firing, rightEye, hit, visualPulse, firstPerson);
                SetRay(v.LeftAura, st.Firing, leftEye, hit, visualPulse, firstPerson);
                SetRay(v.RightAura, st.Firing, rightEye, hit, visualPulse, firstPerson);
                // Emitter glows are shown only outside the wearer's own first-person view.
                bool showEyeGlow = !firstPerson;
                // Glow radius is 8 mm with a 1 mm flicker while warming and 11 mm while firing,
                // plus up to 2.5 mm at full heat warning.
                float eyePulse = st.Warming ? .001f * Mathf.Sin(Time.time * 27f) : 0f;
                float radius = (st.Warming ? .008f : .011f) + eyePulse + heatWarn * .0025f;
                SetEyeGlow(v.LeftGlow, showEyeGlow, leftEye, radius);
                SetEyeGlow(v.RightGlow, showEyeGlow, rightEye, radius);
                // Only the left impact exists, which is enough because both beams converge on the
                // same point.
                SetImpact(v.LeftImpact, st.Firing && hasContact, contact, aim, visualPulse);
            }
        }

        /// <summary>
        /// Local explosion effect: a red sphere without a collider, destroyed after 0.38 s, with
        /// the explosion clip played at 0.8 volume at the same point.
        /// </summary>
        private void SpawnExplosion(Vector3 pos)
        {
            GameObject flash = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            flash.name = "LaserGlasses_RedFlash"; flash.transform.position = pos;
            flash.transform.localScale = Vector3.one * .55f;
            Collider c = flash.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c);
            flash.GetComponent<Renderer>().sharedMaterial = ProceduralModel.RedMaterial;
            flash.AddComponent<ExplosionPulse>();
            AudioSource.PlayClipAtPoint(LaserAudio.Explode, pos, .8f); UnityEngine.Object.Destroy(flash, .38f);
        }

        /// <summary>
        /// Immediate-mode HUD for the local player. While blinded, it covers the screen with a grey
        /// veil and a countdown and shows nothing else. Otherwise, when owned glasses are selected,
        /// it shows either the broken notice or the heat bar.
        /// </summary>
        private void DrawGUI()
        {
            UnityEngine.Event e = UnityEngine.Event.current;
            if (e == null) return;
            // OnGUI runs more than once per frame; draw once per event type per frame.
            if (_lastGuiFrame == Time.frameCount && _lastGuiType == e.type) return;
            _lastGuiFrame = Time.frameCount;
            _lastGuiType = e.type;
            PlayerControllerB p = LocalPlayer;
            if (_hudPixel == null || p == null || p.isPlayerDead) return;
            if (Time.unscaledTime < _blindedUntil)
            {
                float remaining = Mathf.Ceil(_blindedUntil - Time.unscaledTime);
                GUI.color = new Color(.36f, .32f, .29f, .24f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _hudPixel);
                GUI.color = Color.white; GUI.Label(new Rect(20, 20, 500, 40), "LASER GLASSES: VISION IMPAIRED - " + remaining + "s"); return;
            }
            if (p.inTerminalMenu || p.isTypingChat) return;
            LaserGlassesItem item = GetSelectedGlasses(p);
            if (item == null) return;
            if (!OwnsItem(p, item)) { GUI.Box(new Rect(18, Screen.height - 98, 460, 60), "LASER GLASSES: active slot ownership not detected (see BepInEx log)"); return; }
            bool has = _clients.TryGetValue(item.NetworkObjectId, out ClientState st);
            if (has && st.Broken) { GUI.Box(new Rect(18, Screen.height - 92, 340, 50), "LASER GLASSES BROKEN | DROP WITH G"); return; }
            // Heat as a fraction of ForcedExplosionSeconds (at least 1). With defaults the bar
            // stays green until heat 3 (3/7 is about 0.43, the safe limit), turns yellow up to
            // 5.25 and red beyond.
            float heatFraction = has ? Mathf.Clamp01(st.Heat / Mathf.Max(1f, _maxHeat.Value)) : 0f;
            string status = has && st.Warming ? "LASER GLASSES | ARM TO TEMPLE / CHARGING" : "LASER GLASSES | HOLD LMB | RMB SCAN | NO BATTERY";
            // Compact HUD: text line, coloured fill bar, then percentage/state.
            GUI.Box(new Rect(18, Screen.height - 108, 370, 73), status);
            GUI.color = heatFraction < .43f ? Color.green : heatFraction < .75f ? Color.yellow : Color.red;
            GUI.DrawTexture(new Rect(32, Screen.height - 69, 335f * heatFraction, 12), _hudPixel);
            GUI.color = Color.white;
            GUI.Label(new Rect(32, Screen.height - 51, 342, 20),
                "HEAT " + Mathf.RoundToInt(heatFraction * 100f) + "% | " + (has && st.Firing ? "FIRING" : "COOLING"));
        }
        /// <summary>
        /// Tint strength read from outside: 0.07 before the service exists, otherwise the setting
        /// clamped to 0..0.15.
        /// </summary>
        internal static float RedOpacity
        {
            get { return _instance == null || _instance._tintOpacity == null
                ? .07f : Mathf.Clamp(_instance._tintOpacity.Value, 0f, .15f); }
        }
    }
}
