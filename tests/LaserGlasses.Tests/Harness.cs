// Shared test setup: one plugin per process (as in the game), a fresh round per test through the
// example's Session, the console captured, config put back to defaults after each test, and a raw
// Netcode client that speaks the plugin's named messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Configuration;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using VelleVo.Example;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelleVo.Tests
{
    /// <summary>
    /// One test round on the shared plugin: the constructor boots it, applies config overrides and
    /// opens a Session, and Dispose closes the Session and resets every config entry, so each Round
    /// must be disposed or later rounds inherit its settings.
    /// </summary>
    public sealed class Round : IDisposable
    {
        /// <summary>
        /// Named-message channels: the raw client sends commands on the first and registers
        /// handlers for the other two, so these must equal the names the plugin uses.
        /// </summary>
        public const string Command = "velneto.laserglasses.command.v75", State = "velneto.laserglasses.state.v75",
            Hit = "velneto.laserglasses.hit.v75";
        /// <summary>
        /// Collects all console output for the whole process; rounds never clear it, each only
        /// keeps the length at its start, so Log is the tail after that mark.
        /// </summary>
        static readonly StringWriter Console_ = new StringWriter();
        static readonly object Gate = new object();
        public readonly Session Session;
        readonly int _logStart;

        /// <summary>
        /// Runs once before the first Round: it makes run/BepInEx/config under the test output,
        /// moves the working directory there so relative config paths land in it, and deletes any
        /// config file an earlier test run left, so the plugin starts from its coded defaults.
        /// </summary>
        static Round()
        {
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "run", "BepInEx", "config"));
            Directory.SetCurrentDirectory(Path.Combine(AppContext.BaseDirectory, "run"));
            File.Delete(Path.Combine("BepInEx", "config", "velneto.laserglasses.cfg"));
            // From here on every Console write, including the Session's through Console.Out, goes
            // into Console_.
            Console.SetOut(TextWriter.Synchronized(Console_));
        }

        /// <summary>Everything printed since the process started.</summary>
        public static string AllLog { get { lock (Gate) return Console_.ToString(); } }
        /// <summary>Everything printed since this round started.</summary>
        public string Log => AllLog.Substring(_logStart);

        /// <summary>
        /// Overrides are set on the plugin after Boot and before the Session opens, so the new
        /// round already sees them; the log mark is taken just before the Session, so its startup
        /// output counts in Log.
        /// </summary>
        public Round(int? port = null, int? connect = null, params (string section, string key, object value)[] config)
        {
            Session.Boot();
            foreach (var (section, key, value) in config) Session.Plugin.Config[section, key].BoxedValue = value;
            _logStart = AllLog.Length;
            Session = new Session(Console.Out, port, connect);
        }

        public void Run(params string[] commands) { foreach (string c in commands) Session.Run(c); }
        public void Frames(int count, int sleepMs = 0) { for (int i = 0; i < count; i++) { Engine.Frame(); if (sleepMs > 0) Thread.Sleep(sleepMs); } }
        /// <summary>Frames until the condition holds (messages cross real sockets).</summary>
        public void Until(Func<bool> condition, int maxFrames = 600)
        {
            // At most 600 frames with 2 ms sleeps each, giving sockets real time to deliver; the
            // condition is checked once more after the loop so that a timeout fails the test.
            for (int i = 0; i < maxFrames && !condition(); i++) { Engine.Frame(); Thread.Sleep(2); }
            Assert.True(condition(), "condition not reached");
        }

        /// <summary>
        /// Only enabled renderers count, so beams switched off but still in the scene are not seen.
        /// </summary>
        public LineRenderer[] Beams => Object.FindObjectsOfType<LineRenderer>().Where(b => b.enabled).ToArray();
        public string HudLabel => GUI.Drawn.Where(d => d.Kind == "label").Select(d => d.Text).LastOrDefault();
        public int HeatPercent
        {
            get
            {
                string label = HudLabel;
                // Reads the number between index 5 and the first '%' of the last label, e.g. "ABCD
                // 42% x" gives Substring(5, 7 - 5) = "42"; with no label drawn or no '%' this
                // throws.
                return int.Parse(label.Substring(5, label.IndexOf('%') - 5));
            }
        }
        public int Scorches => Object.FindObjectsOfType<Transform>().Count(t => t.name == "LaserGlasses_Scorch");
        /// <summary>
        /// since skips that many earlier started sounds, so a test can take the Started count as a
        /// mark and count only newer ones.
        /// </summary>
        public int SoundsNamed(string clip, int since = 0) => AudioSource.Started.Skip(since).Count(s => s.Clip.Contains(clip));

        /// <summary>Glasses that player 1 (the raw client) holds, as the game's sync would have it.</summary>
        public ulong HoldForPlayer1()
        {
            var p = Session.Players[1];
            var g = Session.Glasses[1];
            // Sets the holding fields on the host's objects directly instead of through a pickup,
            // and returns the network id that commands name the item by.
            g.playerHeldBy = p; g.isHeld = true; p.ItemSlots[0] = g; p.currentlyHeldObjectServer = g;
            return g.NetworkObjectId;
        }

        public static int FreePort()
        {
            // Binding port 0 lets the OS pick a free loopback port; the listener is stopped again
            // so the Session or RawClient can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        public void Dispose()
        {
            Session.Dispose();
            // Every entry of the shared config goes back to its default, not only those this round
            // set, so the next round starts from defaults.
            foreach (ConfigDefinition key in Session.Plugin.Config.Keys.ToArray())
            {
                ConfigEntryBase entry = Session.Plugin.Config[key.Section, key.Key];
                entry.BoxedValue = entry.DefaultValue;
            }
            Engine.Frame();
        }
    }

    /// <summary>One state message as the plugin broadcasts it.</summary>
    public sealed class StateSeen
    {
        public byte Event; public ulong Item, Owner; public bool Worn, Warming, Firing, Broken; public float Heat;
        public Vector3 Direction;
    }

    /// <summary>A second, non-singleton NetworkManager connected to the host as a raw client.</summary>
    public sealed class RawClient
    {
        public readonly NetworkManager Net;
        public readonly List<StateSeen> States = new List<StateSeen>();
        public readonly List<int> Hits = new List<int>();

        public RawClient(int port)
        {
            var go = new GameObject("RawClient");
            Net = go.AddComponent<NetworkManager>();
            Net.StartClient(port);
            Net.CustomMessagingManager.RegisterNamedMessageHandler(Round.State, (sender, r) =>
            {
                var s = new StateSeen();
                // The read order must mirror the plugin's write order: event byte, item and owner
                // ids, four flags, heat, one float that is discarded, then direction x, y, z; any
                // other order would silently mix up the fields.
                r.ReadValueSafe(out s.Event); r.ReadValueSafe(out s.Item); r.ReadValueSafe(out s.Owner);
                r.ReadValueSafe(out s.Worn); r.ReadValueSafe(out s.Warming); r.ReadValueSafe(out s.Firing); r.ReadValueSafe(out s.Broken);
                r.ReadValueSafe(out s.Heat); r.ReadValueSafe(out float _);
                r.ReadValueSafe(out s.Direction.x); r.ReadValueSafe(out s.Direction.y); r.ReadValueSafe(out s.Direction.z);
                States.Add(s);
            });
            // Each Hit message carries one int, the damage, kept in arrival order.
            Net.CustomMessagingManager.RegisterNamedMessageHandler(Round.Hit, (sender, r) => { r.ReadValueSafe(out int d); Hits.Add(d); });
        }

        public void Send(byte command, ulong item, Vector3 aim)
        {
            // A command is a byte, a ulong id and three floats, 1 + 8 + 12 = 21 bytes, within the
            // 48 reserved; it goes to the server only.
            using var w = new FastBufferWriter(48, Allocator.Temp);
            w.WriteValueSafe(command); w.WriteValueSafe(item);
            w.WriteValueSafe(aim.x); w.WriteValueSafe(aim.y); w.WriteValueSafe(aim.z);
            Net.CustomMessagingManager.SendNamedMessage(Round.Command, NetworkManager.ServerClientId, w);
        }
    }
}
