/*
 * Runs the plugin as host or client against a RawClient or a bare NetworkManager host over
 * loopback sockets and checks the message rules: the server acts on a client's commands only for
 * glasses that client holds, beams hurt other players on a timer unless switched off, late joiners
 * get worn state, short commands are dropped, and a client heeds state and hits only from the
 * server. Because messages cross real sockets, tests step frames with short sleeps and wait with
 * Until instead of counting exact frames.
 */
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace VelleVo.Tests
{
    public class MultiplayerTests
    {
        /// <summary>
        /// Command codes the raw client puts in the first byte of each command message.
        /// </summary>
        const byte Start = 1, Stop = 2, Aim = 3, Wear = 4;

        static (Round, RawClient) HostWithClient(params (string, string, object)[] config)
        {
            int port = Round.FreePort();
            var round = new Round(port, null, config);
            var raw = new RawClient(port);
            // Waits until the host has taken the raw client as player 1, so commands and hits have
            // a target.
            round.Until(() => round.Session.Players[1].isPlayerControlled);
            return (round, raw);
        }

        [Fact]
        public void TheServerRunsAClientsGlassesFromItsCommands()
        {
            var (round, raw) = HostWithClient();
            // A deconstructed tuple cannot go into a using declaration, so the round is disposed
            // through a using block.
            using (round)
            {
                ulong id = round.HoldForPlayer1();
                raw.Send(Wear, id, Vector3.forward);
                raw.Send(Start, id, Vector3.forward);
                // After Wear then Start the host must answer with a warming state for this item
                // owned by client 1.
                round.Until(() => raw.States.Any(s => s.Item == id && s.Warming && s.Owner == 1));
                for (int i = 0; i < 120 && !raw.States.Any(s => s.Item == id && s.Firing); i++)
                {
                    // An aim command every sixth frame keeps the aim fresh through the warm-up,
                    // for at most 120 frames with 2 ms sleeps.
                    if (i % 6 == 0) raw.Send(Aim, id, Vector3.forward);
                    round.Frames(1, 2);
                }
                Assert.Contains(raw.States, s => s.Item == id && s.Firing);
                // One more frame so the host draws beams for the firing state.
                round.Frames(1);
                Assert.Equal(4, round.Beams.Length);

                raw.Send(Stop, id, Vector3.forward);
                round.Until(() => !raw.States.Last(s => s.Item == id).Firing);
                round.Frames(1);
                Assert.Empty(round.Beams);

                ulong other = round.Session.Glasses[2].NetworkObjectId;
                // Glasses 2 are not held by player 1, so the start is rejected with a log line and
                // no state for them is sent.
                raw.Send(Start, other, Vector3.forward);
                round.Until(() => round.Log.Contains("Laser start rejected: item=" + other));
                Assert.DoesNotContain(raw.States, s => s.Item == other);
            }
        }

        [Fact]
        public void ABeamOnAnotherPlayerHurtsThemEveryPulseUnlessPlayerDamageIsOff()
        {
            var (round, raw) = HostWithClient();
            using (round)
            {
                round.Run("grab", "turn 90", "press");
                // 81 frames with 1 ms sleeps, then a wait for at least four hits; each must carry
                // 6 damage, and four or five pulses fit in that time.
                round.Frames(21 + 60, 1);
                round.Until(() => raw.Hits.Count >= 4);
                Assert.All(raw.Hits, d => Assert.Equal(6, d));
                Assert.InRange(raw.Hits.Count, 4, 5);

                Example.Session.Plugin.Config["Weapon", "PlayerDamageEnabled"].BoxedValue = false;
                round.Frames(1);
                // Frames and a sleep let hits already in flight arrive before the count is taken,
                // so only hits after the switch would show.
                System.Threading.Thread.Sleep(50);
                round.Frames(1);
                int before = raw.Hits.Count;
                round.Frames(60, 1);
                Assert.Equal(before, raw.Hits.Count);
            }
        }

        [Fact]
        public void ALateJoinerGetsTheStateOfGlassesAlreadyWorn()
        {
            int port = Round.FreePort();
            using var round = new Round(port);
            round.Run("grab");
            // The host grabs the glasses before the client connects; the first state the late
            // client sees for them must already say worn.
            round.Frames(5);
            var raw = new RawClient(port);
            ulong id = round.Session.LocalGlasses.NetworkObjectId;
            round.Until(() => raw.States.Any(s => s.Item == id));
            Assert.True(raw.States.First(s => s.Item == id).Worn);
        }

        [Fact]
        public void AShortCommandIsDroppedWithAWarningAndTheNextOneStillActs()
        {
            var (round, raw) = HostWithClient();
            using (round)
            {
                ulong id = round.HoldForPlayer1();
                using (var w = new FastBufferWriter(8, Allocator.Temp))
                {
                    // A byte and an int, 5 bytes instead of the 21 a full command takes, which the
                    // host must drop with a warning without blocking later commands.
                    w.WriteValueSafe(Start); w.WriteValueSafe(7);
                    raw.Net.CustomMessagingManager.SendNamedMessage(Round.Command, NetworkManager.ServerClientId, w);
                }
                round.Until(() => round.Log.Contains("malformed command message"));
                raw.Send(Start, id, Vector3.forward);
                round.Until(() => raw.States.Any(s => s.Item == id && s.Warming));
            }
        }

        /// <summary>
        /// Builds a state message: event 1, item, owner, worn set and the other three flags clear,
        /// eight floats, a bool and two ints. Taking RawClient's field order, floats 0 to 4 are
        /// heat, one unread float and direction x, y, z, so index 4 sets direction z to 1.
        /// </summary>
        static byte[] WornState(ulong item, ulong owner)
        {
            using var w = new FastBufferWriter(128, Allocator.Temp);
            w.WriteValueSafe((byte)1); w.WriteValueSafe(item); w.WriteValueSafe(owner);
            w.WriteValueSafe(true); w.WriteValueSafe(false); w.WriteValueSafe(false); w.WriteValueSafe(false);
            for (int i = 0; i < 8; i++) w.WriteValueSafe(i == 4 ? 1f : 0f);
            w.WriteValueSafe(false); w.WriteValueSafe(0); w.WriteValueSafe(0);
            return w.ToArray();
        }

        static byte[] Damage(int amount)
        {
            using var w = new FastBufferWriter(8, Allocator.Temp);
            w.WriteValueSafe(amount);
            return w.ToArray();
        }

        [Fact]
        public void AClientHeedsOnlyTheServerAndClearsItsSessionWhenTheServerGoes()
        {
            int port = Round.FreePort();
            var hostObject = new GameObject("RawHost");
            // Kept by DontDestroyOnLoad, so a single scene load, which destroys every other
            // object, leaves this host alive.
            Object.DontDestroyOnLoad(hostObject);
            var host = hostObject.AddComponent<NetworkManager>();
            host.StartHost(port);
            try
            {
                using var round = new Round(null, port);
                round.Frames(2);
                var messages = round.Session.Net.CustomMessagingManager;
                byte[] state = WornState(round.Session.Glasses[0].NetworkObjectId, 0);
                static Transform Frame() => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "LaserGlasses_VANTA_WornOnVisor");

                // Sender 3 is not the server, so the state and the 6 damage must both be ignored:
                // no visor frame, health still 100.
                messages.Receive(Round.State, 3, state);
                messages.Receive(Round.Hit, 3, Damage(6));
                round.Frames(2);
                Assert.Null(Frame());
                Assert.Equal(100, round.Session.Local.health);

                messages.Receive(Round.State, NetworkManager.ServerClientId, state);
                messages.Receive(Round.Hit, NetworkManager.ServerClientId, Damage(6));
                // From the server the state adds the worn frame, but of the two hits only the 6
                // shows in health: 100 - 6 = 94.
                messages.Receive(Round.Hit, NetworkManager.ServerClientId, Damage(21));
                round.Frames(2);
                Assert.NotNull(Frame());
                Assert.Equal(94, round.Session.Local.health);

                // Once the host shuts down the client must clear its session: the visor frame goes
                // and its NetworkManager stops listening.
                host.Shutdown();
                round.Until(() => Frame() == null);
                Assert.False(round.Session.Net.IsListening);
            }
            finally { host.Shutdown(); Object.Destroy(hostObject); }
        }
    }
}
