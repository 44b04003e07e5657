/*
 * When BepInEx wakes the plug-in, Awake wraps three General entries of its config file in
 * GridPlanting's settings, then applies every Harmony patch in this assembly to the game.
 */
using BepInEx;
using BepInEx.Logging;
using BrasaVo.Core;
using HarmonyLib;

namespace BrasaVo.IronCultivator;

// the key that holds the round up
public enum GridKey
{
    Alt,
    Ctrl,
    Shift
}

[BepInPlugin(Guid, "Iron Cultivator", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "brasavo.ironcultivator";
    public static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        GridPlanting.Key = new Setting<GridKey>(Config.Bind("General", "Key", GridKey.Alt, "The key that holds the 5 x 5 round up: Alt, Ctrl or Shift"));
        GridPlanting.ControllerBlock = new Setting<bool>(Config.Bind("General", "ControllerBlock", false, "On a controller, the block button holds the round up"));
        GridPlanting.AllOrNothing = new Setting<bool>(Config.Bind("General", "AllOrNothing", false, "Plant the round only when every cell of it can be planted"));
        // The settings are filled first, so they are in place before any patched game method can
        // run.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }
}
