// Stand-in for the game's own assembly (assembly_valheim), which can't be had here: the members that
// the plug-in, the game's stand-in and the tests call, publicized, each doing the plain thing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    public bool m_dead;
    public Vector3 m_lookDir = new Vector3(0f, 0f, 1f);

    public bool IsDead() => m_dead;
    public Vector3 GetLookDir() => m_lookDir;
    public bool InInterior() => transform.position.y > 3000f;

    // as the HUD shows it
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine(Localization.instance.Localize(msg));
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem;
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    public virtual void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, BlockedBySnow, BlockedByNoSnow }

    public static Player m_localPlayer;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    private PieceTable m_buildPieces;
    private int m_placeRotation;
    private int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    public bool m_noPlacementCost;
    // the spot on the ground that the player is looking at
    public Vector3 m_aim;

    public bool InPlaceMode() => m_buildPieces != null;
    public bool NoCostCheat() => m_noPlacementCost;

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item.m_shared.m_buildPieces;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            return;
        }
        // on a pad, the alt-keys layer gives the place and turn buttons other jobs
        var input = takeInput && !(ZInput.IsGamepadActive() && ZInput.GetButton("JoyAltKeys"));
        if (input && Input.GetKeyDown(KeyCode.Q))
        {
            m_placeRotation--;
        }
        if (input && Input.GetKeyDown(KeyCode.E))
        {
            m_placeRotation++;
        }
        UpdatePlacementGhost(false);
        var piece = m_buildPieces.GetSelectedPiece();
        if (input && ZInput.GetButtonDown("Attack") && piece != null && TryPlacePiece(piece) && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
        {
            ConsumeResources(piece.m_resources, 0);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        var piece = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (piece != null && (m_placementGhost == null || m_placementGhost.name != piece.name + "(Clone)"))
        {
            if (m_placementGhost != null)
            {
                Object.Destroy(m_placementGhost);
            }
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Object.Instantiate(piece.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.layer = LayerMask.NameToLayer("ghost");
        }
        RaycastHit hit = default;
        // The ghost's spot is found by a ray straight down from 2 m above m_aim; the game casts
        // from the camera along the view.
        var shown = piece != null && Physics.Raycast(m_aim + Vector3.up * 2f, Vector3.down, out hit, 50f, m_placeRayMask);
        if (m_placementGhost != null)
        {
            m_placementGhost.SetActive(shown);
        }
        if (!shown)
        {
            return;
        }
        m_placementGhost.transform.SetPositionAndRotation(hit.point, Quaternion.Euler(0f, m_placeRotation * 22.5f, 0f));
        var ground = hit.collider.GetComponent<Heightmap>();
        // Only four checks are made here; the game also tests room around the piece, the biome,
        // dungeons, snow and more, as the other PlacementStatus values show.
        m_placementStatus = piece.m_cultivatedGroundOnly && (ground == null || !ground.IsCultivated(hit.point)) ? PlacementStatus.NeedCultivated
            : piece.m_groundOnly && ground == null ? PlacementStatus.Invalid
            : Location.IsInsideNoBuildLocation(hit.point) ? PlacementStatus.NoBuildZone
            : !PrivateArea.CheckAccess(hit.point) ? PlacementStatus.PrivateZone
            : PlacementStatus.Valid;
        m_placementGhost.GetComponent<Piece>().SetInvalidPlacementHeightlight(m_placementStatus != PlacementStatus.Valid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || !m_placementGhost.activeSelf || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!HaveRequirements(piece.m_resources))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool noCost)
    {
        // Only a copy is made at the spot here; the game's version also sets the piece's creator
        // and plays its place effects.
        Object.Instantiate(piece.gameObject).transform.SetPositionAndRotation(pos, rot);
    }

    public bool HaveRequirements(Piece.Requirement[] resources) =>
        resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var requirement in requirements.Where(r => r.m_resItem != null))
        {
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount * multiplier);
        }
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    /// <summary>
    /// Each prefab fills one entry here, whose stack grows without limit; the game's inventory is a
    /// grid of slots with a maximum stack per item.
    /// </summary>
    public void AddItem(string name, int stack)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        var item = m_inventory.Find(i => i.m_dropPrefab == prefab);
        if (item == null)
        {
            item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = 0;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
        item.m_stack += stack;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name))
        {
            var take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
        }
        m_inventory.RemoveAll(i => i.m_stack <= 0);
    }

    // nothing in this stand-in comes from a cheat
    public bool ItemCheated(Piece.Requirement[] requirements) => false;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name;
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Piece m_selectedPiece;

    public Piece GetSelectedPiece() => m_selectedPiece;
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_allowedInDungeons;
    public Heightmap.Biome m_onlyInBiome;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_invalidPlacementHeightlight;

    public string FreeBuildKey() => "nobuildcost";

    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHeightlight = enabled;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun }

    public float m_growRadius = 1f;
    public float m_attachDistance;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public bool m_needCultivatedGround;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public Status m_status;

    public Status GetStatus() => m_status;
}

// a flat square of ground, m_size across and at m_height, round its object's position
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, AshLands = 32, DeepNorth = 64 }

    public float m_size = 64f;
    public float m_height;
    public Biome m_biome = Biome.Meadows;
    public List<(Vector3 center, float radius)> m_cultivated = new List<(Vector3, float)>();

    public static Heightmap FindHeightmap(Vector3 point) =>
        Object.FindObjectsOfType<Heightmap>().FirstOrDefault(h => Math.Abs(point.x - h.transform.position.x) <= h.m_size / 2f && Math.Abs(point.z - h.transform.position.z) <= h.m_size / 2f);

    public static Biome FindBiome(Vector3 point)
    {
        var heightmap = FindHeightmap(point);
        return heightmap != null ? heightmap.m_biome : Biome.None;
    }

    /// <summary>
    /// The point is ignored here and the whole square has one biome; the game's heightmap gives the
    /// biome at the spot asked for.
    /// </summary>
    public Biome GetBiome(Vector3 point) => m_biome;
    public bool IsCultivated(Vector3 point) => m_cultivated.Any(c => Utils.DistanceXZ(c.center, point) <= c.radius);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        var heightmap = Heightmap.FindHeightmap(p);
        height = heightmap != null ? heightmap.m_height : 0f;
        return heightmap != null;
    }
}

// the game's buttons, as the host holds them
public static class ZInput
{
    public static bool s_gamepadActive;
    public static readonly HashSet<string> Held = new HashSet<string>();
    public static readonly HashSet<string> Down = new HashSet<string>();

    public static bool IsGamepadActive() => s_gamepadActive;
    public static bool GetButton(string name) => Held.Contains(name);
    public static bool GetButtonDown(string name) => Down.Contains(name);
}

public class Hud : MonoBehaviour
{
    public static bool s_pieceSelectionVisible;

    public static bool IsPieceSelectionVisible() => s_pieceSelectionVisible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
}

// circles round their objects, tested by their static checks
public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 10f;

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        Object.FindObjectsOfType<Location>().Any(l => Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius);
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;

    /// <summary>
    /// Any ward in range denies access here; in the game its owner and the players it permits may
    /// build, and a ward that is off blocks nobody.
    /// </summary>
    public static bool CheckAccess(Vector3 point) =>
        !Object.FindObjectsOfType<PrivateArea>().Any(a => Utils.DistanceXZ(a.transform.position, point) < a.m_radius);
}

public class ShieldGenerator : MonoBehaviour
{
    public float m_radius = 10f;

    public static bool IsInsideShield(Vector3 point) =>
        Object.FindObjectsOfType<ShieldGenerator>().Any(s => Utils.DistanceXZ(s.transform.position, point) < s.m_radius);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// Nothing here reads this flag; in the game it stops a copy's ZNetView from starting up, which
    /// keeps the ghost off the network.
    /// </summary>
    public static bool m_forceDisableInit;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_translations[key] = text;

    // each $token becomes its word; a token without one is left as it is
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

public static class ZLog
{
    public static void Log(object o) => Console.WriteLine(o);
}

public enum PlayerStatType { Builds }

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void IncrementPlayerStat(PlayerStatType stat, float amount, bool cheat) => m_playerProfile.m_stats.Add(stat.ToString());
}

// what the player did, one entry a time
public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public readonly List<string> m_stats = new List<string>();

    public void IncrementStatBuildPiecePlaced(string name, float amount, bool cheat) => m_stats.Add("placed " + name);
}
