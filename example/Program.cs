// The loader's and the game's part, and no more: loads SnowFix as BepInEx does, puts the player in a small world
// with the 3x3 zones around him loaded, and runs each console line typed on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SnowFix.Example
{
    public static class Program
    {
        private static readonly List<GameObject> s_zones = new List<GameObject>();
        private static Terminal s_terminal;

        public static void Main(string[] args)
        {
            float x = args.Length > 1 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 0f;
            float z = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 0f;
            Terminal terminal = Start(x, z);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                terminal.TryRunCommand(line);
            }
        }

        // Loads the plugin once per process (Harmony's patches are process-wide) and puts the player at x z.
        public static Terminal Start(float x, float z)
        {
            if (s_terminal == null)
            {
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();
                WorldGenerator.instance = new WorldGenerator();
                Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
                s_terminal = new GameObject("Console").AddComponent<Terminal>();
                // The player's own tool: clears paint in a 2 m circle where he stands.
                new Terminal.ConsoleCommand("clearpaint", "Clears terrain paint in a 2 m circle at the player", delegate (Terminal.ConsoleEventArgs a)
                {
                    Vector3 pos = Player.m_localPlayer.transform.position;
                    Heightmap hm = Heightmap.FindHeightmap(pos);
                    TerrainComp tc = hm.GetComponent<TerrainComp>() ?? hm.gameObject.AddComponent<TerrainComp>();
                    tc.PaintCleared(pos, 2f);
                    a.Context.AddString("paint cleared");
                });
            }
            MovePlayer(x, z);
            return s_terminal;
        }

        // Puts the player at x z and loads the 3x3 zones around him in place of the old ones.
        public static void MovePlayer(float x, float z)
        {
            foreach (GameObject old in s_zones)
            {
                UnityEngine.Object.Destroy(old);
            }
            s_zones.Clear();
            Player.m_localPlayer.transform.position = new Vector3(x, 0f, z);
            for (int i = 0; i < 9; i++)
            {
                GameObject zone = new GameObject("Zone");
                zone.transform.position = new Vector3((float)Math.Round(x / 64f) * 64f + (i % 3 - 1) * 64f, 0f, (float)Math.Round(z / 64f) * 64f + (i / 3 - 1) * 64f);
                zone.AddComponent<MeshRenderer>();
                zone.AddComponent<Heightmap>().Regenerate();
                s_zones.Add(zone);
            }
        }
    }
}
