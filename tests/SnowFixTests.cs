// One class, so the tests run one at a time in the process that the plugin has patched once.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SnowFix.Example;
using UnityEngine;
using Xunit;

namespace SnowFix.Tests
{
    public class SnowFixTests
    {
        /// <summary>
        /// Traverse reads the plugin's private static fields by name, so renaming them in Plugin
        /// breaks these helpers without a compile error.
        /// </summary>
        private static ConfigEntry<bool> Setting => Traverse.Create(typeof(Plugin)).Field("MountainDeepSnow").GetValue<ConfigEntry<bool>>();
        private static Shader Patched => Traverse.Create(typeof(Plugin)).Field("PatchedShader").GetValue<Shader>();
        /// <summary>
        /// The zone under the player, found by FindHeightmap; it is null if the player stands
        /// outside every loaded zone.
        /// </summary>
        private static Heightmap Here => Heightmap.FindHeightmap(Player.m_localPlayer.transform.position);

        private static Shader ShaderOf(Heightmap hm)
        {
            // The material Regenerate builds for the heightmap, so this reads the shader the last
            // regeneration left on it.
            return Traverse.Create(hm).Field("m_materialInstance").GetValue<Material>().shader;
        }

        // Puts the player at x z with fresh zones, runs the console lines and returns what they printed.
        private static string Run(float x, float z, params string[] lines)
        {
            // Only the first call in the process loads the plugin and registers the commands;
            // later calls just move the player and rebuild the nine zones, so the setting and any
            // switch a test flips carry over to the next test.
            Terminal terminal = Program.Start(x, z);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            foreach (string line in lines) terminal.TryRunCommand(line);
            Console.SetOut(console);
            return output.ToString();
        }

        [Fact]
        public void LoadBindsTheSettingLoadsTheShaderAndRegistersTheCommands()
        {
            // None of the three names is unknown, so loading the plugin registered each of them.
            Assert.DoesNotContain("Unknown", Run(0f, 0f, "snowcheck", "snowshader", "snowtest"));
            Assert.Equal("Custom/Heightmap", Patched.name);
            Assert.Contains("MountainDeepSnow = true", File.ReadAllText(AppContext.BaseDirectory + "BepInEx/config/" + Plugin.Guid + ".cfg"));
        }

        [Fact]
        public void RegenerateSwapsInThePatchedShader()
        {
            Run(0f, 0f);
            Assert.Same(Patched, ShaderOf(Here));
        }

        [Fact]
        public void MountainGetsTheDeepNorthMaskCappedAndOtherCasesAreLeftAlone()
        {
            // At x 1080 the zone is centred on 1088, so vertex (24,32) lies at x 1080, z 0, where
            // the DeepNorth rule would give green 0.8 (fractional part of 10.8); the test expects
            // 0.49 there, while at x 1030 the 0.3 (fractional part of 10.3) comes through
            // unchanged.
            Assert.Contains("(24,32): RGBA(0.000, 0.490, 0.000, 0.000)", Run(1080f, 0f, "snowcheck"));
            Assert.Contains("mask pixel: RGBA(0.000, 0.300, 0.000, 0.000)", Run(1030f, 0f, "snowcheck"));
            Assert.Contains("mask pixel: RGBA(0.000, 0.000, 0.000, 0.000)", Run(500f, 0f, "snowcheck"));
            UnityEngine.Color mask;
            // With preGeneration true the Mountain mask is expected to stay zero.
            WorldGenerator.instance.GetBiomeHeight(Heightmap.Biome.Mountain, 1080f, 0f, out mask, true, false);
            Assert.Equal(0f, mask.g);
            Setting.Value = false;
            WorldGenerator.instance.GetBiomeHeight(Heightmap.Biome.Mountain, 1080f, 0f, out mask, false, false);
            // The setting is put back before the assert, so a failure cannot leave it off for
            // later tests in this process.
            Setting.Value = true;
            Assert.Equal(0f, mask.g);
        }

        [Fact]
        public void MixedCornersAnswerWithTheExactBiomeAndAgreeingOnesWithTheGames()
        {
            // At x 1010 the zone is centred on 1024, its low-x corners are Meadows and its high-x
            // ones Mountain; the stub's nearest corner for x 1010 is a Meadows one, yet Mountain
            // is expected, the biome the world generator gives for x 1010.
            Assert.Contains("FindBiome: Mountain", Run(1010f, 0f, "snowcheck"));
            Run(0f, 0f);
            // Forcing all four corners to Mountain at the origin, where the world generator says
            // Meadows, shows agreeing corners keep the game's corner answer.
            Traverse.Create(Here).Field("m_cornerBiomes").SetValue(Enumerable.Repeat(new BiomeSector { Biome = Heightmap.Biome.Mountain }, 4).ToArray());
            Assert.Equal(Heightmap.Biome.Mountain, Heightmap.FindBiome(new Vector3()));
        }

        [Fact]
        public void ClearingPaintPacksSnowInTheDeepNorthStripOnly()
        {
            // At z 4050 GetBiome says DeepNorth but IsDeepnorth is false, so the packed snow
            // expected here comes from the plugin, while at z 3000 cleared paint stays zero.
            string output = Run(0f, 4050f, "clearpaint", "snowcheck");
            Assert.Contains("modifiedPaint=True paint=RGBA(0.000, 1.000, 0.000, 0.000)", output);
            Assert.Contains("IsDeepnorth: False", output);
            Assert.Contains("modifiedPaint=True paint=RGBA(0.000, 0.000, 0.000, 0.000)", Run(0f, 3000f, "clearpaint", "snowcheck"));
            Run(0f, 4050f, "clearpaint");
            TerrainComp tc = Here.GetComponent<TerrainComp>();
            Traverse.Create(tc).Field("m_modifiedPaint").SetValue(null);
            Assert.Throws<NullReferenceException>(() => tc.PaintCleared(new Vector3(0f, 0f, 4050f), 2f));
            // IsDeepnorth still answers false for z 4050, so the strip is handled without changing
            // that test for every caller.
            Assert.False(WorldGenerator.IsDeepnorth(0f, 4050f));
        }

        [Fact]
        public void SnowCheckPrintsTheStateAndTheProbeLine()
        {
            string[] lines = Run(1080f, 0f, "snowcheck", "clearpaint", "snowcheck").Split('\n');
            // Before clearpaint the zone has no TerrainComp and after it has one, so each state
            // line appears exactly once.
            Assert.Single(lines, l => l.StartsWith("no TerrainComp"));
            Assert.Single(lines, l => l.StartsWith("TerrainComp modifiedPaint=True"));
            // The nine probe lines are expected to report nine different heights.
            Assert.Equal(9, lines.Where(l => l.StartsWith("dz=")).Select(l => l.Substring(l.IndexOf("height="))).Distinct().Count());
        }

        [Fact]
        public void SnowShaderReportsAndSwitchesEveryHeightmap()
        {
            // Switching off and then regenerating through clearpaint must leave no loaded
            // heightmap with the patched shader.
            Assert.Contains("snowshader is on, loaded=True", Run(0f, 0f, "snowshader", "snowshader off", "clearpaint"));
            Assert.All(UnityEngine.Object.FindObjectsOfType<Heightmap>(), hm => Assert.NotSame(Patched, ShaderOf(hm)));
            Run(0f, 0f, "snowshader on");
            Assert.Same(Patched, ShaderOf(Here));
            // After "yes" the shader is no longer the patched one, so that word does not count as
            // on.
            Run(0f, 0f, "snowshader yes");
            Assert.NotSame(Patched, ShaderOf(Here));
            // Switched back on so later tests start with the patched shader.
            Run(0f, 0f, "snowshader on");
        }

        [Fact]
        public void SnowTestOverwritesColoursAndMaskAndReportsMistakes()
        {
            string output = Run(0f, 0f, "snowtest vc 0.5 0.5 0.5 1", "snowtest mask 0 0.3 0 0", "snowcheck", "snowtest vc 1", "snowtest mask 0 x 0 0", "snowshader");
            // 0.5 becomes 128 through Color32's conversion, as 127.5 rounds to 128.
            Assert.Contains("meshVertexColor=RGBA(128, 128, 128, 255)", output);
            Assert.Contains("GetCultivationMask(g): 0.30", output);
            // "vc" with one number prints the usage text, while the unparsable "x" throws a
            // FormatException that TryRunCommand catches and prints.
            Assert.Contains("usage: snowtest", output);
            Assert.Contains("Exception: FormatException", output);
            // The last line confirms the bad commands left the shader switch on.
            Assert.EndsWith("snowshader is on, loaded=True\n", output);
        }
    }
}
