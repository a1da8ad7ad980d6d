/*
 * Checks how the beam deals damage and leaves marks: timed enemy hits, no hits on a dead enemy,
 * which triggers stop the beam, and scorch marks with their fading and reuse. Each test opens its
 * own Round, often with config overrides, and most start firing through FireUntilBeams, then count
 * frames at the 60 per second these tests assume, so 24 * 60 frames stand for 24 seconds.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace VelleVo.Tests
{
    public class HitTests
    {
        /// <summary>Presses use and runs frames until the beams are drawn (the first frame of fire).</summary>
        static void FireUntilBeams(Round round)
        {
            round.Run("grab", "press");
            // Beams appear only after the warm-up, so frames are stepped one at a time, at most
            // 60, until a beam is enabled; one beam draw is four renderers.
            for (int i = 0; i < 60 && round.Beams.Length == 0; i++) round.Frames(1);
            Assert.Equal(4, round.Beams.Length);
        }

        [Fact]
        public void ABeamHeldOnAnEnemyHitsOncePerInterval()
        {
            using var round = new Round(config: ("Weapon", "EnemyHitInterval", 1f));
            FireUntilBeams(round);
            round.Frames(149);
            round.Run("release");
            // The enemy starts at 5 HP; the first frame of fire plus 149 frames is 150 frames, 2.5
            // s, so with a 1 s interval hits land at 0, 1 and 2 s, leaving 5 - 3 = 2.
            Assert.Equal(5 - 3, round.Session.Enemy.enemyHP);
        }

        [Fact]
        public void ADeadEnemyIsNotHitAgain()
        {
            using var round = new Round(config: ("Weapon", "EnemyDamagePerHit", 20));
            FireUntilBeams(round);
            round.Frames(180);
            Assert.True(round.Session.Enemy.isEnemyDead);
            // At 20 damage one hit kills: 5 - 20 = -15, where a second hit would have given -35.
            Assert.Equal(5 - 20, round.Session.Enemy.enemyHP);
        }

        static GameObject Trigger(float z)
        {
            var go = new GameObject("Trigger");
            go.transform.position = new Vector3(0, 1.6f, z);
            var box = go.AddComponent<BoxCollider>();
            // A 2 x 2 x 0.2 trigger box, reaching 0.1 to each side of its z.
            box.size = new Vector3(2, 2, .2f); box.isTrigger = true;
            return go;
        }

        [Fact]
        public void OnlyEnemyTriggersStopTheBeamWhileOtherTriggersAndGlassesDoNot()
        {
            using var round = new Round();
            Trigger(4);
            round.Session.Glasses[1].transform.position = new Vector3(0, 1.4f, 3);
            FireUntilBeams(round);
            // Neither the plain trigger at z = 4 nor the moved glasses stop the beams, which end
            // at z = 7.5, and the enemy still takes one hit, 5 down to 4.
            Assert.All(round.Beams, b => Assert.Equal(7.5f, b.GetPosition(1).z, 3));
            Assert.Equal(4, round.Session.Enemy.enemyHP);
            round.Run("release");

            Trigger(6).AddComponent<EnemyAICollisionDetect>().mainScript = round.Session.Enemy;
            round.Frames(60);
            round.Run("press");
            for (int i = 0; i < 60 && round.Beams.Length == 0; i++) round.Frames(1);
            // An enemy trigger centred at z = 6 has its near face at 6 - 0.2 / 2 = 5.9, where the
            // beams now end, and its hit takes the enemy to 3.
            Assert.All(round.Beams, b => Assert.Equal(5.9f, b.GetPosition(1).z, 3));
            Assert.Equal(3, round.Session.Enemy.enemyHP);
        }

        [Fact]
        public void ScorchesMarkTheWallButNotTheEnemyAndFadeAfterTwentyFiveSeconds()
        {
            using var round = new Round();
            FireUntilBeams(round);
            round.Frames(30);
            // Aimed at the enemy the beam reaches no wall, so no scorch appears, though particles
            // are emitted.
            Assert.Equal(0, round.Scorches);
            Assert.True(Object.FindObjectsOfType<ParticleSystem>().Single().EmittedCount > 0);

            round.Run("turn 10");
            round.Frames(30);
            Assert.Equal(1, round.Scorches);
            round.Run("turn 1");
            round.Frames(10);
            Assert.Equal(2, round.Scorches);
            round.Run("release");
            // 24 s after release both marks remain; 90 frames more, 25.5 s in all, both have
            // faded.
            round.Frames(24 * 60);
            Assert.Equal(2, round.Scorches);
            round.Frames(90);
            Assert.Equal(0, round.Scorches);
        }

        [Fact]
        public void TheFortyNinthScorchReusesTheOldestMark()
        {
            using var round = new Round();
            // 49 marks at x = 0 to 48 go into a pool of 48, so the 49th reuses the oldest: the x =
            // 0 mark is gone and the x = 48 one exists.
            for (int i = 0; i < 49; i++) ProceduralModel.PlaceScorch(new Vector3(i, 1, 15), -Vector3.forward);
            Transform[] marks = Object.FindObjectsOfType<Transform>().Where(t => t.name == "LaserGlasses_Scorch").ToArray();
            Assert.Equal(48, marks.Length);
            Assert.DoesNotContain(marks, t => t.position.x < .5f);
            Assert.Contains(marks, t => t.position.x > 47.5f);
        }
    }
}
