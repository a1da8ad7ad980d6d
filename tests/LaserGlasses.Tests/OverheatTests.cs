/*
 * Tests the overheat path of the laser glasses through the Round harness. A shared helper holds
 * fire until the log reports an explosion, then reads the wearer's HP and blind seconds back out
 * of that log line. Each fact checks a different result of the explosion. Config tuples fix the
 * death probability at 0 or 1 so survival is predictable, or raise the maximum hazard to show that
 * short bursts never explode.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using Object = UnityEngine.Object;

namespace VelleVo.Tests
{
    public class OverheatTests
    {
        /// <summary>Holds use until the glasses explode; returns the logged HP and blind seconds.</summary>
        static (int hp, int blind) FireUntilExplosion(Round round)
        {
            round.Run("grab", "press");
            // The loop runs at most 8 * 60 = 480 frames and stops on the first frame after
            // "exploded" shows up in the log.
            for (int i = 0; i < 8 * 60 && !round.Log.Contains("exploded"); i++) round.Frames(1);
            // The pattern needs the parenthesised number and the Dead flag but captures only HP
            // (group 1) and blind seconds (group 2), so "exploded (3). Dead=False, HP=7,
            // blind=45s" yields (7, 45).
            Match m = Regex.Match(round.Log, @"exploded \(\d+\)\. Dead=\w+, HP=(\d+), blind=(\d+)s");
            Assert.True(m.Success, "no explosion");
            return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        }

        static Volume Blur(Round round) => round.Session.Local.gameplayCamera.GetComponentsInChildren<Volume>().SingleOrDefault();

        [Fact]
        public void OverheatingBreaksTheGlassesAndLeavesTheWearerWoundedAndBlind()
        {
            using var round = new Round(config: ("Explosion", "DeathProbability", 0f));
            // Snapshot of the started-sound count, so SoundsNamed counts only sounds started after
            // this point.
            int sounds = AudioSource.Started.Count;
            (int hp, int blind) = FireUntilExplosion(round);
            // One more frame runs before the flash object is looked up by name.
            round.Frames(1);
            Transform flash = Object.FindObjectsOfType<Transform>().Single(t => t.name == "LaserGlasses_RedFlash");
            Assert.Equal(1.55f, flash.position.y, 3);
            Assert.Equal(1, round.SoundsNamed("explode", sounds));
            round.Frames(30);
            // Unity's overloaded == treats a destroyed object as null, so this checks that the
            // flash was destroyed within the 30 frames.
            Assert.True(flash == null);
            var me = round.Session.Local;
            Assert.False(me.isPlayerDead);
            Assert.InRange(hp, 1, 10);
            Assert.Equal(hp, me.health);
            Assert.InRange(blind, 20, 90);
            Volume volume = Blur(round);
            Assert.NotNull(volume);
            Assert.Contains(volume.sharedProfile.components, c => c is DepthOfField);
            Assert.Contains(volume.sharedProfile.components, c => c is ChannelMixer);
            Assert.Contains(GUI.Drawn, d => d.Text != null && d.Text.StartsWith("LASER GLASSES: VISION IMPAIRED"));
            Assert.Equal("Broken Laser Glasses", round.Session.LocalGlasses.GetComponentInChildren<ScanNodeProperties>().headerText);
            // The HUD slot sprite differing from the item's own icon shows that the slot icon was
            // replaced.
            Assert.NotSame(round.Session.LocalGlasses.itemProperties.itemIcon, round.Session.Hud.itemSlotIcons[0].sprite);
            Assert.Empty(round.Beams);

            // A fresh press after the explosion must neither bring the beams back nor leave the
            // reelingUp animation flag set.
            round.Run("release", "press");
            round.Frames(60);
            Assert.Empty(round.Beams);
            Assert.False(me.playerBodyAnimator.GetBool("reelingUp"));
        }

        [Fact]
        public void DeathProbabilityOneKills()
        {
            using var round = new Round(config: ("Explosion", "DeathProbability", 1f));
            FireUntilExplosion(round);
            Assert.True(round.Session.Local.isPlayerDead);
        }

        [Fact]
        public void TheBlurFadesOverTheLastThreeSecondsAndIsRemovedAtTheEnd()
        {
            using var round = new Round(config: ("Explosion", "DeathProbability", 0f));
            (_, int blind) = FireUntilExplosion(round);
            // The end is measured in unscaled time from just after the explosion. With blind = 40
            // the weight check happens at 38.5 s, halfway through the fade.
            float end = Time.unscaledTime + blind;
            while (Time.unscaledTime < end - 1.5f) round.Frames(1);
            Assert.InRange(Blur(round).weight, .45f, .55f);
            while (Time.unscaledTime < end + .1f) round.Frames(1);
            // An extra frame after passing the end lets the removal take effect before the volume
            // is looked up.
            round.Frames(1);
            Assert.Null(Blur(round));
            Assert.DoesNotContain(GUI.Drawn, d => d.Text != null && d.Text.StartsWith("LASER GLASSES: VISION IMPAIRED"));
        }

        [Fact]
        public void HeatBelowSafeSecondsNeverExplodesEvenAtTheHighestHazard()
        {
            using var round = new Round(config: ("Heat", "MaximumExplosionHazardPerSecond", 10f));
            round.Run("grab");
            // Five bursts of 120 firing frames and 240 cooling frames. Even at a hazard of 10 per
            // second, no explosion may be logged, and every burst must show beams.
            for (int burst = 0; burst < 5; burst++)
            {
                round.Run("press");
                round.Frames(120);
                Assert.NotEmpty(round.Beams);
                round.Run("release");
                round.Frames(240);
            }
            Assert.DoesNotContain("exploded", round.Log);
        }
    }
}
