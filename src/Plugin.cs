/*
 * Loads a replacement terrain shader from an asset bundle next to the plugin DLL, then applies
 * Harmony patches that change how snow and biomes are worked out on terrain. The Regenerate
 * postfix swaps each heightmap's material shader. The GetBiomeHeight postfix gives bare Mountain
 * terrain a capped deep-snow mask. The GetBiome prefix answers exactly at mixed-biome heightmaps.
 * A PaintCleared prefix sets a thread-static flag that the IsDeepnorth postfix reads until the
 * finalizer clears it. Static fields on Plugin (PatchedShader, UseShader, MountainDeepSnow) are
 * shared between the patches and the snowcheck, snowshader and snowtest console commands.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SnowFix
{
    [BepInPlugin(Guid, "Snow Fix", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id used in Awake.
        /// </summary>
        public const string Guid = "ValneRix.SnowFix";
        /// <summary>
        /// Null until Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Stays null when the bundle file is absent, fails to load, or holds no shader named
        /// Custom/Heightmap; Apply then returns without touching any material.
        /// </summary>
        internal static UnityEngine.Shader PatchedShader;

        /// <summary>
        /// Read through Value on every GetBiomeHeight call, so a changed setting affects terrain
        /// generated after the change.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> MountainDeepSnow;

        private void Awake()
        {
            Log = Logger;
            MountainDeepSnow = Config.Bind("General", "MountainDeepSnow", true,
                "Give Mountain terrain the Deep North deep-snow mask so it renders as white raised snow.");
            // Info.Location is the plugin DLL path, so the bundle must sit in the same folder
            // under exactly this file name.
            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), "snowfix_heightmap.bundle");
            if (File.Exists(bundlePath))
            {
                AssetBundle b = AssetBundle.LoadFromFile(bundlePath);
                // If several shaders share the name, the last one returned wins.
                if (b != null)
                    foreach (UnityEngine.Shader s in b.LoadAllAssets<UnityEngine.Shader>())
                        if (s.name == "Custom/Heightmap") PatchedShader = s;
            }
            Log.LogInfo(PatchedShader != null ? "Loaded patched Custom/Heightmap shader" : "Patched shader NOT loaded");
            // PatchAll applies every [HarmonyPatch] class in this assembly, so all five patches
            // below go live together.
            new Harmony(Guid).PatchAll();
        }

        /// <summary>
        /// Toggled only by the snowshader command; the Regenerate postfix checks it each time.
        /// </summary>
        internal static bool UseShader = true;

        /// <summary>
        /// patched=true puts PatchedShader on the heightmap's instance material; false restores the
        /// shader of the shared source material m_material. Nothing happens until the instance
        /// material exists. It also does nothing when the patched shader never loaded, so "off"
        /// cannot revert anything in that case. The shader is assigned only when it differs.
        /// </summary>
        internal static void Apply(Heightmap hm, bool patched)
        {
            Material inst = Traverse.Create(hm).Field("m_materialInstance").GetValue<Material>();
            if (inst == null || PatchedShader == null) return;
            Material srcMat = Traverse.Create(hm).Field("m_material").GetValue<Material>();
            UnityEngine.Shader target = patched ? PatchedShader : srcMat.shader;
            if (inst.shader != target) inst.shader = target;
        }
    }

    // Re-apply the patched shader after a heightmap regenerates.
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
    public static class HeightmapShaderSwap
    {
        /// <summary>
        /// Runs after every Regenerate call; with UseShader off it leaves the material alone, so
        /// going back to the original shader is done only by the snowshader command.
        /// </summary>
        private static void Postfix(Heightmap __instance)
        {
            if (Plugin.UseShader) Plugin.Apply(__instance, true);
        }
    }

    // Mountain terrain with an empty mask gets the Deep North deep-snow mask, its green
    // channel capped at 0.49. Skipped during pre-generation.
    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight))]
    public static class MountainSnowMask
    {
        /// <summary>
        /// mask is the value the original method produced, edited in place. Only Mountain terrain
        /// outside pre-generation is touched, and only while the config entry is on.
        /// </summary>
        private static void Postfix(WorldGenerator __instance, Heightmap.Biome biome, float wx, float wy, ref UnityEngine.Color mask, bool preGeneration)
        {
            if (!Plugin.MountainDeepSnow.Value || preGeneration || biome != Heightmap.Biome.Mountain) return;
            // Any non-zero channel means the original method already set a mask, which is then
            // kept as is.
            if (mask.r != 0 || mask.g != 0 || mask.b != 0 || mask.a != 0) return;
            UnityEngine.Color deep;
            // The nested call passes Deep North as the biome, so when it re-enters this postfix
            // the Mountain check returns at once and there is no recursion.
            __instance.GetBiomeHeight(Heightmap.Biome.DeepNorth, wx, wy, out deep, false, true);
            // Only green survives, capped: a Deep North g of 0.8 becomes 0.49, while 0.3 stays
            // 0.3; r, b and a are forced to 0.
            mask = new UnityEngine.Color(0f, Mathf.Min(deep.g, 0.49f), 0f, 0f);
        }
    }

    // When the four corner biomes of a heightmap differ, answer with the world generator's
    // biome at the exact point. Otherwise vanilla handles it.
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.GetBiome), new System.Type[] { typeof(UnityEngine.Vector3), typeof(float), typeof(bool) })]
    public static class ExactBiomeAtEdges
    {
        // Returning true runs the original GetBiome; returning false skips it and uses __result.
        private static bool Prefix(Heightmap __instance, UnityEngine.Vector3 point, float oceanLevel, bool waterAlwaysOcean, ref Heightmap.Biome __result)
        {
            // Read by reflection on every call; the code indexes four entries.
            BiomeSector[] corners = Traverse.Create(__instance).Field("m_cornerBiomes").GetValue<BiomeSector[]>();
            if (corners == null || WorldGenerator.instance == null) return true;
            if (corners[0].Biome == corners[1].Biome && corners[0].Biome == corners[2].Biome && corners[0].Biome == corners[3].Biome)
                return true;
            // Only x and z of the point are used; the height is ignored.
            __result = WorldGenerator.instance.GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean);
            return false;
        }
    }

    // While paint is cleared at a point whose biome is Deep North, IsDeepnorth reports true.
    [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.PaintCleared))]
    public static class CompactionBiomeFix
    {
        /// <summary>
        /// ThreadStatic keeps a flag set during PaintCleared on one thread from changing
        /// IsDeepnorth calls on other threads; each thread starts with false.
        /// </summary>
        [System.ThreadStatic]
        internal static bool ForceDeepNorth;

        private static void Prefix(UnityEngine.Vector3 worldPos)
        {
            WorldGenerator wg = WorldGenerator.instance;
            // Evaluated once per PaintCleared call at its worldPos, with ocean level 0.02 and
            // waterAlwaysOcean false, the same arguments snowcheck uses.
            ForceDeepNorth = wg != null && wg.GetBiome(worldPos.x, worldPos.z, 0.02f, false) == Heightmap.Biome.DeepNorth;
        }

        /// <summary>
        /// A Harmony finalizer runs even when PaintCleared throws, so the flag cannot leak into
        /// later IsDeepnorth calls.
        /// </summary>
        private static void Finalizer()
        {
            ForceDeepNorth = false;
        }
    }

    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.IsDeepnorth))]
    public static class IsDeepNorthOverride
    {
        /// <summary>
        /// Can only turn false into true; outside a PaintCleared call the flag is false and the
        /// original answer passes through.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (CompactionBiomeFix.ForceDeepNorth) __result = true;
        }
    }

    // Diagnostic commands: "snowcheck" prints the biome/mask state at the player, "snowshader"
    // toggles the patched terrain shader, "snowtest" overwrites vertex colours or paint mask.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    public static class RegisterCommands
    {
        /// <summary>
        /// The three commands are constructed each time InitTerminal runs.
        /// </summary>
        private static void Postfix()
        {
            new Terminal.ConsoleCommand("snowcheck", "Prints snow mask / biome info at the player position", SnowCheck.Run, optionsFetcher: null);
            new Terminal.ConsoleCommand("snowshader", "snowshader on|off - use the patched terrain shader (Deep North look everywhere)",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // With no argument it only reports the current state and whether the shader
                    // loaded.
                    if (args.Length < 2) { args.Context.AddString("snowshader is " + (Plugin.UseShader ? "on" : "off") + ", loaded=" + (Plugin.PatchedShader != null)); return; }
                    // Any word other than "on" switches the shader off.
                    Plugin.UseShader = args[1] == "on";
                    // Updates every loaded Heightmap at once; false restores each one's source
                    // shader through Apply.
                    foreach (Heightmap hm in UnityEngine.Object.FindObjectsOfType<Heightmap>()) Plugin.Apply(hm, Plugin.UseShader);
                    args.Context.AddString("snowshader " + (Plugin.UseShader ? "on" : "off"));
                });
            new Terminal.ConsoleCommand("snowtest", "snowtest vc|mask r g b a (0-1) - overwrite vertex colours or paint mask of the current zone", SnowTest.Run, optionsFetcher: null);
        }
    }

    public static class SnowTest
    {
        // Edits the live render mesh / paint mask so the shader response can be tested.
        public static void Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            Heightmap hm = player != null ? Heightmap.FindHeightmap(player.transform.position) : null;
            // Six arguments are needed: command, mode and four colour values.
            if (hm == null || args.Length < 6) { args.Context.AddString("usage: snowtest vc|mask r g b a   (values 0-1, standing in a loaded zone)"); return; }
            // Invariant culture makes "0.5" parse the same under any locale; text that is not a
            // number throws here.
            Color c = new Color(float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture), float.Parse(args[5], System.Globalization.CultureInfo.InvariantCulture));
            if (args[1] == "vc")
            {
                Mesh m = Traverse.Create(hm).Field("m_renderMesh").GetValue<Mesh>();
                Color32[] cols = new Color32[m.vertexCount];
                // The Color converts to Color32 per channel, so 1.0 becomes 255 and 0 becomes 0,
                // with one entry per mesh vertex.
                for (int i = 0; i < cols.Length; i++) cols[i] = c;
                m.colors32 = cols;
            }
            else if (args[1] == "mask")
            {
                Texture2D tx = hm.GetPaintMask();
                Color[] px = new Color[tx.width * tx.height];
                for (int i = 0; i < px.Length; i++) px[i] = c;
                // SetPixels takes width*height colours; Apply then uploads the edited texture so
                // the shader sees it.
                tx.SetPixels(px);
                tx.Apply();
            }
            // A mode other than vc or mask changes nothing but still prints this line.
            args.Context.AddString(System.String.Format("snowtest: set {0} of current zone to {1}", args[1], c));
        }
    }

    public static class SnowCheck
    {
        public static void Run(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || WorldGenerator.instance == null) { args.Context.AddString("snowcheck: no player or world"); return; }
            Vector3 pos = player.transform.position;
            WorldGenerator wg = WorldGenerator.instance;
            Heightmap hm = Heightmap.FindHeightmap(pos);
            Print(args, System.String.Format("pos x={0:0} z={1:0}  dist from center={2:0}", pos.x, pos.z, new Vector2(pos.x, pos.z).magnitude));
            // Outside PaintCleared the flag is false, so the postfix leaves this result unchanged.
            Print(args, System.String.Format("vanilla IsDeepnorth: {0}", WorldGenerator.IsDeepnorth(pos.x, pos.z)));
            Print(args, System.String.Format("WorldGenerator.GetBiome (patched): {0}", wg.GetBiome(pos.x, pos.z, 0.02f, false)));
            Print(args, System.String.Format("GetBiomeSector biome: {0}", wg.GetBiomeSector(pos, false).Biome));
            Print(args, System.String.Format("Heightmap.FindBiome: {0}", Heightmap.FindBiome(pos)));
            Print(args, System.String.Format("vertex colour for DeepNorth: {0}", Heightmap.GetBiomeColor(Heightmap.Biome.DeepNorth)));
            Color gen;
            // Same call as MountainSnowMask makes, showing the Deep North mask here whatever the
            // real biome is.
            wg.GetBiomeHeight(Heightmap.Biome.DeepNorth, pos.x, pos.z, out gen, false, true);
            Print(args, System.String.Format("generated DeepNorth mask here: {0}", gen));
            if (hm == null) { Print(args, "no heightmap found at position"); return; }
            int vx, vy;
            hm.WorldToVertexMask(pos, out vx, out vy);
            Texture2D mask = hm.GetPaintMask();
            Print(args, System.String.Format("live paint mask pixel ({0},{1}): {2}  (g = snow depth)", vx, vy, mask.GetPixel(vx, vy)));
            Print(args, System.String.Format("GetCultivationMask(g): {0:0.00}", hm.GetCultivationMask(pos)));
            // Row-major index with m_width+1 vertices per row; with m_width 64, vx 3 and vy 2 it
            // is 2*65+3 = 133. It is reused for the base mask and the TerrainComp arrays.
            int idx = vy * (hm.m_width + 1) + vx;
            HeightmapBuilder.HMBuildData bd = Traverse.Create(hm).Field("m_buildData").GetValue<HeightmapBuilder.HMBuildData>();
            if (bd != null && bd.m_baseMask != null && idx >= 0 && idx < bd.m_baseMask.Length)
                Print(args, System.String.Format("base (pre-modifier) mask pixel: {0}", bd.m_baseMask[idx]));
            TerrainComp tc = TerrainComp.FindTerrainCompiler(pos);
            if (tc == null) Print(args, "no TerrainComp at this zone");
            else
            {
                bool[] mod = Traverse.Create(tc).Field("m_modifiedPaint").GetValue<bool[]>();
                Color[] paint = Traverse.Create(tc).Field("m_paintMask").GetValue<Color[]>();
                Print(args, System.String.Format("TerrainComp modifiedPaint={0} paint={1}", mod != null && mod[idx], paint != null ? paint[idx].ToString() : "n/a"));
            }
            // Sample a line around the player (probe axis) to see how edges pick up snow.
            for (int d = -24; d <= 24; d += 6)
            {
                Vector3 p = new Vector3(pos.x, pos.y, pos.z + d);
                Heightmap h2 = Heightmap.FindHeightmap(p);
                if (h2 == null) continue;
                Mesh m = Traverse.Create(h2).Field("m_renderMesh").GetValue<Mesh>();
                string vc = "n/a";
                if (m != null)
                {
                    int ox, oy;
                    h2.WorldToVertexMask(p, out ox, out oy);
                    Color32[] cols = m.colors32;
                    // Same row-major index using this sample's heightmap width; out-of-range
                    // indexes leave "n/a".
                    int vi = oy * (h2.m_width + 1) + ox;
                    if (vi >= 0 && vi < cols.Length) vc = cols[vi].ToString();
                }
                // A star marks points that IsDeepnorth reports as Deep North.
                Print(args, System.String.Format("dz={0,3} z={1:0} vanillaDN={2} liveG={3:0.00} meshVertexColor={4} height={5:0.0}", d, p.z, WorldGenerator.IsDeepnorth(p.x, p.z) ? "*" : " ", h2.GetCultivationMask(p), vc, h2.GetHeight(VertexX(h2, p), VertexY(h2, p))));
            }
            DumpMaterial(args, hm);
        }

        /// <summary>
        /// Each helper runs WorldToVertexMask in full and keeps one coordinate, so every sample
        /// converts the position twice more.
        /// </summary>
        private static int VertexX(Heightmap h, Vector3 p)
        {
            int ox, oy;
            h.WorldToVertexMask(p, out ox, out oy);
            return ox;
        }

        private static int VertexY(Heightmap h, Vector3 p)
        {
            int ox, oy;
            h.WorldToVertexMask(p, out ox, out oy);
            return oy;
        }

        /// <summary>
        /// Prints the live instance material's shader, keywords and each shader property, read by
        /// its type; types without a case print nothing.
        /// </summary>
        private static void DumpMaterial(Terminal.ConsoleEventArgs args, Heightmap hm)
        {
            Material mat = Traverse.Create(hm).Field("m_materialInstance").GetValue<Material>();
            if (mat == null) { Print(args, "no material instance"); return; }
            UnityEngine.Shader sh = mat.shader;
            // renderers shows only whether a MeshRenderer is attached.
            Print(args, System.String.Format("shader={0} keywords={1} renderers={2}", sh.name, System.String.Join(",", mat.shaderKeywords), hm.GetComponent<MeshRenderer>() != null));
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string n = sh.GetPropertyName(i);
                switch (sh.GetPropertyType(i))
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        Print(args, System.String.Format("  {0} = {1}", n, mat.GetFloat(n))); break;
                    case UnityEngine.Rendering.ShaderPropertyType.Vector:
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        Print(args, System.String.Format("  {0} = {1}", n, mat.GetVector(n))); break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        Texture t = mat.GetTexture(n); Print(args, "  " + n + " = " + (t != null ? t.name : "null")); break;
                }
            }
        }

        private static void Print(Terminal.ConsoleEventArgs args, string text)
        {
            args.Context.AddString(text);
            // The same text also goes to the Unity log with a fixed prefix so the output can be
            // searched there.
            UnityEngine.Debug.Log("[snowcheck] " + text);
        }
    }
}
