/*
 * Covers wearing, firing and networked item state. Some facts open a free port and attach a
 * RawClient that records state messages (item id, worn, warming, firing, direction). The others
 * drive only local console commands and check frame-counted beam renderers and HUD text.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace VelleVo.Tests
{
    public class WearAndFireTests
    {
        /// <summary>
        /// Includes inactive objects. SingleOrDefault gives null when no frame exists and throws
        /// when there are two, so callers also catch a duplicated frame.
        /// </summary>
        static Transform WornFrame() => Object.FindObjectsOfType<Transform>(true).SingleOrDefault(t => t.name == "LaserGlasses_VANTA_WornOnVisor");

        [Fact]
        public void WearingPutsTheFrameOnTheHeadAndDroppingTakesItOff()
        {
            int port = Round.FreePort();
            using var round = new Round(port);
            var raw = new RawClient(port);
            var me = round.Session.Local;
            ulong id = round.Session.LocalGlasses.NetworkObjectId;
            // Waits for player slot 1 to become controlled, that is for the raw client to join,
            // before acting.
            round.Until(() => round.Session.Players[1].isPlayerControlled);

            round.Run("grab");
            round.Until(() => raw.States.Any(s => s.Item == id && s.Worn));
            Transform frame = WornFrame();
            Assert.Same(me.transform, frame.parent);
            Transform head = me.transform.Find("ScavengerModel/metarig/spine/spine.001/spine.002/spine.003/spine.004");
            // The worn frame must sit at a fixed offset in the head bone's local space, within
            // 1e-4 units.
            Assert.True(Vector3.Distance(head.TransformPoint(new Vector3(.001f, .2017f, .152f)), frame.position) < 1e-4f);
            // While the glasses are worn, every mesh on the held item itself is hidden.
            Assert.All(round.Session.LocalGlasses.GetComponentsInChildren<MeshRenderer>(true), r => Assert.False(r.enabled));

            round.Run("drop");
            round.Until(() => !raw.States.Last(s => s.Item == id).Worn);
            Assert.Null(WornFrame());
        }

        [Fact]
        public void FiringWarmsUpThenBeamsHitWhatTheCameraFacesAndHeatRisesThenCools()
        {
            using var round = new Round();
            round.Run("grab", "press");
            // After 10 frames the glasses are still warming up and show no beams; by frame 40
            // there are four.
            round.Frames(10);
            Assert.Empty(round.Beams);
            round.Frames(30);
            Assert.Equal(4, round.Beams.Length);
            Assert.All(round.Beams, b => Assert.Equal(7.5f, b.GetPosition(1).z, 3));
            int heat = round.HeatPercent;
            round.Frames(60);
            Assert.True(round.HeatPercent > heat);
            Assert.EndsWith("FIRING", round.HudLabel);

            // The malformed turn and wait arguments only log their usage lines. The valid "turn
            // 10" moves where the beams hit, so each beam's end z goes from 7.5 to 15.
            round.Run("turn", "turn ten", "wait x", "turn 10");
            Assert.Contains("usage: turn DEGREES", round.Log);
            Assert.Contains("usage: wait SECONDS", round.Log);
            Assert.All(round.Beams, b => Assert.Equal(15f, b.GetPosition(1).z, 3));

            round.Run("release");
            Assert.Empty(round.Beams);
            // Releasing clears the beams at once, and heat must then fall over 120 frames with the
            // HUD showing COOLING.
            heat = round.HeatPercent;
            round.Frames(120);
            Assert.True(round.HeatPercent < heat);
            Assert.EndsWith("COOLING", round.HudLabel);
        }

        [Fact]
        public void AnAimThatIsNotAUnitVectorBecomesForward()
        {
            int port = Round.FreePort();
            using var round = new Round(port);
            var raw = new RawClient(port);
            round.Until(() => round.Session.Players[1].isPlayerControlled);
            ulong id = round.HoldForPlayer1();
            // Three aims are tried: one with a NaN component, one of length 3, and (0.6, 0, 0.8),
            // whose length is exactly 1.
            foreach (Vector3 aim in new[] { new Vector3(float.NaN, 0, 1), new Vector3(3, 0, 0), new Vector3(.6f, 0, .8f) })
            {
                int seen = raw.States.Count;
                raw.Send(1, id, aim);
                round.Until(() => raw.States.Skip(seen).Any(s => s.Warming));
                // Only the unit aim should come back unchanged in the first warming state; the
                // other two must come back as Vector3.forward.
                Vector3 expected = aim.x == .6f ? aim : Vector3.forward;
                Assert.True(Vector3.Distance(expected, raw.States.Skip(seen).First(s => s.Warming).Direction) < 1e-5f);
                raw.Send(2, id, Vector3.forward);
                // Waits until the newest state shows neither warming nor firing, so the next aim
                // starts from idle.
                round.Until(() => !raw.States.Last().Warming && !raw.States.Last().Firing);
            }
        }

        [Fact]
        public void ASecondPressInTheSameHoldDoesNotRestartTheBurst()
        {
            using var round = new Round();
            int sounds = AudioSource.Started.Count;
            round.Run("grab", "press");
            round.Frames(40);
            Assert.Equal(4, round.Beams.Length);
            // A repeated activation during the same hold must keep the four beams. Since the
            // snapshot, only one warmup sound may have started.
            LaserRuntimeController.InstanceActivation(round.Session.LocalGlasses, true);
            round.Frames(1);
            Assert.Equal(4, round.Beams.Length);
            Assert.Equal(1, round.SoundsNamed("warmup", sounds));
        }

        [Fact]
        public void PocketingWhileFiringEndsTheBurst()
        {
            int port = Round.FreePort();
            using var round = new Round(port);
            var raw = new RawClient(port);
            ulong id = round.Session.LocalGlasses.NetworkObjectId;
            round.Run("grab", "press");
            round.Until(() => raw.States.Any(s => s.Item == id && s.Firing));
            // Pocketing mid-burst must end firing, clear the beams and drop reelingUp. The 30
            // extra frames confirm that firing does not resume.
            round.Run("pocket");
            round.Until(() => !raw.States.Last(s => s.Item == id).Firing);
            Assert.Empty(round.Beams);
            Assert.False(round.Session.Local.playerBodyAnimator.GetBool("reelingUp"));
            round.Frames(30);
            Assert.False(raw.States.Last(s => s.Item == id).Firing);
        }
    }
}
