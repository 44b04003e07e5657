// Stand-in for the game's program with the BepInEx 5 loader in it, which can't be had here: it loads
// the plug-ins in BepInEx/plugins beside it as BepInEx does, builds a small world, wakes the game's
// ObjectDB, then runs one frame of the game for each command read from standard input (README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    public static void Main()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Loader.Load();
        var player = World.Build();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            World.Run(player, line);
        }
    }
}

public static class Loader
{
    // each BaseUnityPlugin type that carries [BepInPlugin], added to the manager object so its Awake
    // runs; its config file is BepInEx/config/GUID.cfg
    public static void Load()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
        var manager = new GameObject("BepInEx_Manager");
        // Only the .dll files directly in BepInEx/plugins are loaded here; BepInEx also searches
        // the subfolders.
        foreach (var file in Directory.CreateDirectory(Path.Combine(root, "plugins")).GetFiles("*.dll"))
        {
            // Plug-ins start in the order their files and types come, with no dependency sorting
            // and no duplicate GUID check as BepInEx makes.
            foreach (var type in Assembly.LoadFrom(file.FullName).GetTypes().Where(typeof(BaseUnityPlugin).IsAssignableFrom))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info != null)
                {
                    Console.WriteLine($"Loading [{info.Name} {info.Version}]");
                    manager.AddComponent(type);
                }
            }
        }
    }
}

public static class World
{
    private static GameObject _prefabs;
    private static ObjectDB _db;
    private static PieceTable _table;

    // a Meadows heightmap 64 m square round the origin, the player at the origin looking along +z
    public static Player Build()
    {
        _prefabs = new GameObject("_Prefabs");
        _prefabs.SetActive(false);
        var main = new GameObject("_GameMain");
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Game>();
        var scene = main.AddComponent<ZNetScene>();
        var ground = new GameObject("Heightmap") { layer = LayerMask.NameToLayer("terrain") };
        ground.AddComponent<Heightmap>();
        Box(ground, new Vector3(0f, -0.5f, 0f), new Vector3(64f, 1f, 64f));

        var dbObject = new GameObject("ObjectDB");
        dbObject.SetActive(false);
        _db = dbObject.AddComponent<ObjectDB>();
        var carrotSeeds = Item("CarrotSeeds", "Carrot seeds");
        var beechSeeds = Item("BeechSeeds", "Beech seeds");
        var bronze = Item("Bronze", "Bronze");
        Item("Iron", "Iron");
        var roundLog = Item("RoundLog", "Core wood");
        _table = Prefab("_CultivatorPieceTable", "Default").AddComponent<PieceTable>();
        _table.m_pieces.Add(Sapling("sapling_carrot", carrotSeeds, 0.5f, Grown("Carrot", 0.2f)).gameObject);
        _table.m_pieces.Add(Sapling("Beech_Sapling", beechSeeds, 2f, Grown("Beech", 0.5f)).gameObject);
        _table.m_pieces.Add(Sapling("VineAsh_sapling", null, 0.5f, null).gameObject);
        var cultivator = Item("Cultivator", "Cultivator");
        cultivator.m_itemData.m_shared.m_buildPieces = _table;
        var resources = new[] { new Piece.Requirement { m_resItem = bronze, m_amount = 5 }, new Piece.Requirement { m_resItem = roundLog, m_amount = 5 } };
        _db.m_recipes.Add(new Recipe { name = "Recipe_Cultivator", m_item = cultivator, m_resources = resources });
        Box(Prefab("Rock", "static_solid"), new Vector3(0f, 0.5f, 0f), Vector3.one);
        Box(Prefab("Roof", "piece"), new Vector3(0f, 3f, 0f), new Vector3(6f, 0.2f, 6f));
        scene.m_prefabs.AddRange(GameObject.All.Where(g => g.transform.parent == _prefabs.transform));

        var player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        dbObject.SetActive(true);
        return player;
    }

    private static GameObject Prefab(string name, string layer)
    {
        var prefab = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        prefab.transform.SetParent(_prefabs.transform);
        return prefab;
    }

    private static void Box(GameObject on, Vector3 center, Vector3 size)
    {
        var box = on.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    private static ItemDrop Item(string name, string word)
    {
        var item = Prefab(name, "Default").AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        Localization.instance.AddWord("item_" + name.ToLowerInvariant(), word);
        _db.m_items.Add(item.gameObject);
        return item;
    }

    // what a sapling grows into, with an upright capsule that reaches out `reach`
    private static GameObject Grown(string name, float reach)
    {
        var grown = Prefab(name, "Default");
        grown.AddComponent<CapsuleCollider>().radius = reach;
        return grown;
    }

    // a crop the Cultivator plants: carrots on cultivated ground only, any other on the ground; one
    // without a grown form attaches to what is beside it
    private static Piece Sapling(string name, ItemDrop seeds, float growRadius, GameObject grown)
    {
        var sapling = Prefab(name, "piece_nonsolid");
        sapling.AddComponent<SphereCollider>().radius = 0.1f;
        var piece = sapling.AddComponent<Piece>();
        piece.m_name = "$piece_" + name.ToLowerInvariant();
        piece.m_cultivatedGroundOnly = name == "sapling_carrot";
        piece.m_groundOnly = true;
        piece.m_resources = seeds == null ? piece.m_resources : new[] { new Piece.Requirement { m_resItem = seeds } };
        var plant = sapling.AddComponent<Plant>();
        plant.m_growRadius = growRadius;
        plant.m_needCultivatedGround = piece.m_cultivatedGroundOnly;
        plant.m_attachDistance = grown == null ? 1f : 0f;
        plant.m_grownPrefabs = grown == null ? new GameObject[0] : new[] { grown };
        return piece;
    }

    public static void Run(Player player, string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float At(int i) => float.Parse(words[i]);
        switch (words.FirstOrDefault())
        {
            case null:
                return;
            case "give":
                player.GetInventory().AddItem(words[1], words.Length > 2 ? int.Parse(words[2]) : 1);
                break;
            case "craft":
                var recipe = _db.m_recipes.Find(r => r.m_item.name == words[1]);
                if (player.HaveRequirements(recipe.m_resources))
                {
                    player.ConsumeResources(recipe.m_resources, 0);
                    player.GetInventory().AddItem(words[1], recipe.m_amount);
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                }
                break;
            case "equip":
                player.EquipItem(player.GetInventory().m_inventory.First(i => i.m_dropPrefab.name == words[1]));
                break;
            case "select":
                _table.m_selectedPiece = _table.m_pieces.First(p => p.name == words[1]).GetComponent<Piece>();
                break;
            case "look":
                player.m_lookDir = new Vector3(At(1), 0f, At(2));
                break;
            case "aim":
                player.m_aim = new Vector3(At(1), 0f, At(2));
                break;
            case "hold":
                _ = words[1] == "padblock" ? ZInput.Held.Add("JoyBlock") & ZInput.Held.Add("JoyAltKeys") : Input.Held.Add(Key(words[1]));
                break;
            case "release":
                _ = words[1] == "padblock" ? ZInput.Held.Remove("JoyBlock") & ZInput.Held.Remove("JoyAltKeys") : Input.Held.Remove(Key(words[1]));
                break;
            case "pad":
                ZInput.s_gamepadActive = words[1] == "on";
                break;
            case "turn":
                Input.Down.Add(words[1] == "q" ? KeyCode.Q : KeyCode.E);
                break;
            case "place":
                ZInput.Down.Add("Attack");
                break;
            case "frame":
                break;
            case "cultivate":
                Heightmap.FindHeightmap(new Vector3(At(1), 0f, At(2))).m_cultivated.Add((new Vector3(At(1), 0f, At(2)), At(3)));
                break;
            case "put":
                Object.Instantiate(ZNetScene.instance.GetPrefab(words[1])).transform.position = new Vector3(At(2), 0f, At(3));
                break;
            case "show":
                Show(player);
                return;
            default:
                Console.WriteLine("unknown command: " + line);
                return;
        }
        // The game runs placement from the player's update every frame; here it runs once per
        // command, always taking input and with a fixed step.
        player.UpdatePlacement(true, 0.02f);
        Input.Down.Clear();
        ZInput.Down.Clear();
    }

    private static KeyCode Key(string name) => name switch { "alt" => KeyCode.LeftAlt, "ctrl" => KeyCode.LeftControl, "shift" => KeyCode.LeftShift, _ => throw new ArgumentException(name) };

    private static void Show(Player player)
    {
        var ghost = LayerMask.NameToLayer("ghost");
        foreach (var piece in Object.FindObjectsOfType<Piece>())
        {
            var at = piece.transform.position;
            Console.WriteLine(piece.gameObject.layer == ghost
                ? $"ghost {at.x:F2} {at.z:F2} {(piece.m_invalidPlacementHeightlight ? "red" : "green")}"
                : $"crop {Utils.GetPrefabName(piece.gameObject)} {at.x:F2} {at.z:F2}");
        }
        Console.WriteLine("inventory: " + string.Join(", ", player.GetInventory().m_inventory.Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} x{i.m_stack}")));
    }
}
