using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// drives the stand-in game: a whole session in a process of its own, or a new world in this one
public static class Play
{
    public const string IronCultivator = "give Iron 5\ngive RoundLog 5\ncraft BrasaVo_IronCultivator\nequip BrasaVo_IronCultivator\nselect sapling_carrot\ncultivate 0 0 3\naim 0 0\n";
    public static readonly string Config = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "brasavo.ironcultivator.cfg");

    static Play()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config));
        File.Delete(Config);
        Loader.Load();
    }

    // the game's output for these commands, started with these lines under [General] in its config
    // file, or with no config file
    public static string Session(string commands, string config = null)
    {
        File.Delete(Config);
        if (config != null)
        {
            File.WriteAllText(Config, "[General]\n" + config);
        }
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Game.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var game = Process.Start(start);
        game.StandardInput.Write(commands);
        game.StandardInput.Close();
        var output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return output;
    }

    // what each `show` printed: its ghost and crop lines, then its inventory line
    public static List<string[]> Shows(string output)
    {
        var lines = output.Split('\n').Where(l => l.StartsWith("ghost ") || l.StartsWith("crop ") || l.StartsWith("inventory:")).ToList();
        var shows = new List<string[]>();
        for (int end; (end = lines.FindIndex(l => l.StartsWith("inventory:"))) >= 0; lines.RemoveRange(0, end + 1))
        {
            shows.Add(lines.Take(end + 1).ToArray());
        }
        return shows;
    }

    public static Player NewWorld()
    {
        foreach (var old in GameObject.All.ToArray())
        {
            Object.Destroy(old);
        }
        Input.Held.Clear();
        Hud.s_pieceSelectionVisible = false;
        return World.Build();
    }

    public static T Prefab<T>(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<T>();
}
