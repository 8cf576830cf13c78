// Stand-in for the game's own classes: only what SnowFix and the example call, in a plain world.
// - Zones are 64 m squares centred on multiples of 64; Heightmap.m_width is 64 and its (m_width+1)^2 vertices lie one
//   metre apart, row by row from the zone's low-x, low-z corner.
// - WorldGenerator.GetBiome: DeepNorth where z >= 4000, else Mountain where x >= 1000, else Meadows. The game's coarser
//   IsDeepnorth test is z >= 4100, so the strip 4000 <= z < 4100 is Deep North by GetBiome but not by IsDeepnorth.
// - GetBiomeHeight: a height rising with x and z at different rates; the mask is all zero for every biome but
//   DeepNorth, whose mask is (0, g, 0, 0) with g the fractional part of |x| / 100.
// - Heightmap.GetBiome: the corner biome if all four corners agree, else the biome of the corner nearest the point.
// - TerrainComp.PaintCleared marks the vertices within the radius modified, with packed snow (0, 1, 0, 0) where
//   IsDeepnorth holds and (0, 0, 0, 0) elsewhere, then regenerates the zone.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public struct BiomeSector
{
    public Heightmap.Biome Biome;
}

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Color[] m_baseMask;
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Mountain = 4,
        DeepNorth = 64
    }

    // The game's terrain material, shared by every heightmap: a property of each kind snowcheck prints.
    private static readonly Material s_terrainMaterial = new Material(new Shader("Custom/Heightmap",
        new string[] { "_Smoothness", "_SnowBlend", "_NoiseScale", "_Tint", "_DiffuseTex" },
        new ShaderPropertyType[] { ShaderPropertyType.Float, ShaderPropertyType.Range, ShaderPropertyType.Vector, ShaderPropertyType.Color, ShaderPropertyType.Texture }));

    public int m_width = 64;
    private Material m_material = s_terrainMaterial;
    private Material m_materialInstance;
    private BiomeSector[] m_cornerBiomes;
    private Mesh m_renderMesh;
    private HeightmapBuilder.HMBuildData m_buildData;
    private Texture2D m_paintMask;

    internal Vector3 VertexPosition(int x, int y)
    {
        Vector3 c = transform.position;
        return new Vector3(c.x - m_width / 2f + x, 0f, c.z - m_width / 2f + y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        WorldGenerator wg = WorldGenerator.instance;
        int n = m_width + 1;
        m_cornerBiomes = new BiomeSector[4];
        for (int i = 0; i < 4; i++)
        {
            m_cornerBiomes[i] = wg.GetBiomeSector(VertexPosition(i % 2 * m_width, i / 2 * m_width), false);
        }
        TerrainComp tc = GetComponent<TerrainComp>();
        Vector3[] vertices = new Vector3[n * n];
        Color32[] colors = new Color32[n * n];
        Color[] paint = new Color[n * n];
        m_buildData = new HeightmapBuilder.HMBuildData { m_baseMask = new Color[n * n] };
        for (int i = 0; i < n * n; i++)
        {
            Vector3 p = VertexPosition(i % n, i / n);
            Biome biome = GetBiome(p, 0.02f, false);
            vertices[i] = new Vector3(p.x, wg.GetBiomeHeight(biome, p.x, p.z, out m_buildData.m_baseMask[i], false, false), p.z);
            colors[i] = GetBiomeColor(biome);
            paint[i] = tc != null && tc.m_modifiedPaint[i] ? tc.m_paintMask[i] : m_buildData.m_baseMask[i];
        }
        m_renderMesh = new Mesh { vertices = vertices, colors32 = colors };
        m_paintMask = new Texture2D(n, n);
        m_paintMask.SetPixels(paint);
        m_paintMask.Apply();
        m_materialInstance = new Material(m_material);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Biome GetBiome(Vector3 point, float oceanLevel, bool waterAlwaysOcean)
    {
        Biome first = m_cornerBiomes[0].Biome;
        if (Array.TrueForAll(m_cornerBiomes, s => s.Biome == first)) return first;
        Vector3 c = transform.position;
        return m_cornerBiomes[(point.x < c.x ? 0 : 1) + (point.z < c.z ? 0 : 2)].Biome;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in FindObjectsOfType<Heightmap>())
        {
            Vector3 c = hm.transform.position;
            float half = hm.m_width / 2f;
            if (point.x >= c.x - half && point.x < c.x + half && point.z >= c.z - half && point.z < c.z + half) return hm;
        }
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap hm = FindHeightmap(point);
        return hm != null ? hm.GetBiome(point, 0.02f, false) : Biome.None;
    }

    public static Color32 GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Mountain: return new Color32(255, 0, 0, 255);
            case Biome.DeepNorth: return new Color32(0, 255, 0, 255);
            default: return new Color32(0, 0, 0, 255);
        }
    }

    public void WorldToVertexMask(Vector3 point, out int x, out int y)
    {
        Vector3 corner = VertexPosition(0, 0);
        x = Math.Max(0, Math.Min(m_width, (int)Math.Round(point.x - corner.x)));
        y = Math.Max(0, Math.Min(m_width, (int)Math.Round(point.z - corner.z)));
    }

    public Texture2D GetPaintMask()
    {
        return m_paintMask;
    }

    // The paint mask's green at the point.
    public float GetCultivationMask(Vector3 point)
    {
        int x, y;
        WorldToVertexMask(point, out x, out y);
        return m_paintMask.GetPixel(x, y).g;
    }

    public float GetHeight(int x, int y)
    {
        return m_renderMesh.vertices[y * (m_width + 1) + x].y;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel, bool waterAlwaysOcean)
    {
        if (wy >= 4000f) return Heightmap.Biome.DeepNorth;
        return wx >= 1000f ? Heightmap.Biome.Mountain : Heightmap.Biome.Meadows;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsDeepnorth(float x, float y)
    {
        return y >= 4100f;
    }

    public BiomeSector GetBiomeSector(Vector3 point, bool exact)
    {
        return new BiomeSector { Biome = GetBiome(point.x, point.z, 0.02f, false) };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration, bool exact)
    {
        float g = Math.Abs(wx) / 100f;
        mask = biome == Heightmap.Biome.DeepNorth ? new Color(0f, g - (float)Math.Floor(g), 0f, 0f) : new Color(0f, 0f, 0f, 0f);
        return 20f + wx * 0.02f + wy * 0.05f;
    }
}

public class TerrainComp : MonoBehaviour
{
    internal bool[] m_modifiedPaint;
    internal Color[] m_paintMask;

    private void Awake()
    {
        int n = GetComponent<Heightmap>().m_width + 1;
        m_modifiedPaint = new bool[n * n];
        m_paintMask = new Color[n * n];
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Heightmap hm = Heightmap.FindHeightmap(point);
        return hm != null ? hm.GetComponent<TerrainComp>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PaintCleared(Vector3 worldPos, float radius)
    {
        Heightmap hm = GetComponent<Heightmap>();
        Color cleared = WorldGenerator.IsDeepnorth(worldPos.x, worldPos.z) ? new Color(0f, 1f, 0f, 0f) : new Color(0f, 0f, 0f, 0f);
        int n = hm.m_width + 1;
        for (int i = 0; i < n * n; i++)
        {
            Vector3 p = hm.VertexPosition(i % n, i / n);
            if ((p.x - worldPos.x) * (p.x - worldPos.x) + (p.z - worldPos.z) * (p.z - worldPos.z) > radius * radius) continue;
            m_modifiedPaint[i] = true;
            m_paintMask[i] = cleared;
        }
        hm.Regenerate();
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    private void Awake()
    {
        InitTerminal();
    }

    // Registers the game's own commands; none of them is stood in here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() { }

    public void AddString(string text)
    {
        Console.WriteLine(text);
    }

    // Runs a typed line. An exception a command throws is printed and the console goes on, as the engine logs it.
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        ConsoleCommand command;
        if (args.Length == 0 || !s_commands.TryGetValue(args[0], out command))
        {
            AddString("Unknown command: " + text);
            return;
        }
        try
        {
            command.Action(args);
        }
        catch (Exception e)
        {
            AddString("Exception: " + e.GetType().Name + ": " + e.Message);
        }
    }

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Action = action;
            s_commands[command] = this;
        }

        public ConsoleEvent Action { get; }
    }

    public class ConsoleEventArgs
    {
        private readonly string[] m_words;

        public ConsoleEventArgs(string line, Terminal context)
        {
            m_words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => m_words.Length;
        public string this[int i] => m_words[i];
        public Terminal Context { get; }
    }
}
