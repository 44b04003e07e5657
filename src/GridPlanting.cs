using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrasaVo.Core;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.IronCultivator;

public static class GridPlanting
{
    public static Setting<GridKey> Key;
    public static Setting<bool> ControllerBlock;
    public static Setting<bool> AllOrNothing;

    public const int Size = 5;
    public const string NoSeeds = "$msg_missingrequirement";
    public static readonly Vector2Int[] Order = BuildOrder();
    public static readonly List<Cell> Cells = new List<Cell>();
    private static readonly List<GameObject> Ghosts = new List<GameObject>();
    private static readonly List<bool> GhostRed = new List<bool>();
    private static string _ghostsFor;

    // everything rides the same rules as the game's, so a cell can only be planted where that cell's
    // crop could have been placed by hand
    private static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost =
        AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> PlacementStatus =
        AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
    private static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces =
        AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Player, int> PlaceRotation =
        AccessTools.FieldRefAccess<Player, int>("m_placeRotation");

    // holds the round up as if the key were down
    public static bool ForceHeld = false;

    // the centres never get closer than a fringe to anything, other plants included
    private const float Buffer = 0.1f;

    // which way the grid faces, so Q and E turn the whole thing and what it is aimed at stays where
    // it is. Set when the grid comes up.
    private static bool _turnSet = false;
    public static int TurnSteps { get; private set; }
    /// <summary>
    /// 16 steps of 22.5 degrees make the full 360.
    /// </summary>
    public static Quaternion Facing => Quaternion.Euler(0f, TurnSteps * 22.5f, 0f);

    // true once a round has been planted, so the turn that was applied is not applied a second time
    internal static bool PlantedThisPress;

    // each cell's physical reach is measured from the prefab's own colliders and cached
    private static readonly RaycastHit[] Hits = new RaycastHit[32];
    private static readonly AccessTools.FieldRef<Player, int> PlaceRayMask =
        AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
    private static readonly Dictionary<string, float> Reaches = new Dictionary<string, float>();
    private static readonly Collider[] Overlaps = new Collider[64];
    /// <summary>
    /// These are drawn once, when the class is first used. Each cell then keeps the same turn from
    /// frame to frame, so the preview and the planted crops match.
    /// </summary>
    private static readonly int[] Turns =
        Enumerable.Range(0, Size * Size).Select(_ => UnityEngine.Random.Range(0, 16)).ToArray();
    private static readonly MethodInfo UpdateGhost =
        AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost));

    public struct Cell
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public bool Ok;
        public string Why;
    }

    // the cells of the round, from the middle outwards, ring by ring
    private static Vector2Int[] BuildOrder()
    {
        int half = Size / 2;
        var cells = new List<Vector2Int>();
        for (int x = -half; x <= half; x++)
        {
            for (int y = -half; y <= half; y++)
            {
                cells.Add(new Vector2Int(x, y));
            }
        }
        // The ring comes first (the larger of |x| and |y|), so Order[0] is always (0,0). Evaluate
        // treats index 0 as the aimed cell, and ShowGhosts and PlantCells treat Cells[0] as the
        // game's ghost, so this sort must keep the centre first.
        return cells
            .OrderBy(v => Mathf.Max(Mathf.Abs(v.x), Mathf.Abs(v.y)))
            .ThenBy(v => v.x * v.x + v.y * v.y)
            .ThenBy(v => v.y)
            .ThenBy(v => v.x)
            .ToArray();
    }

    // the round is up while a crop is in the hand, placement is showing, and the key is down
    public static bool Active { get; private set; }

    public static float Spacing { get; private set; }

    // the crop the player has picked out to build with, if they are holding one
    public static Piece CropInHand(Player player)
    {
        // Only the local, living player in place mode can hold a round.
        if (player == null || player != Player.m_localPlayer || !player.InPlaceMode() || player.IsDead())
        {
            return null;
        }
        var tool = RightItem(player);
        if (tool == null || tool.m_shared.m_name != "$item_brasavo_ironcultivator")
        {
            return null;
        }
        var table = BuildPieces(player);
        var piece = table != null ? table.GetSelectedPiece() : null;
        if (piece == null)
        {
            return null;
        }
        // only plants that stand on their own: one that attaches to something is placed by hand
        var plant = piece.GetComponent<Plant>();
        // Plants with an attach distance are left to the game's single placement.
        if (plant == null || plant.m_attachDistance > 0f)
        {
            return null;
        }

        return piece;
    }

    // the controller's override button, if that is how the key is bound and a pad is what is plugged in
    public static bool PadHeld()
    {
        return ControllerBlock != null && ControllerBlock.Value && ZInput.IsGamepadActive() && ZInput.GetButton("JoyBlock");
    }

    public static bool KeyHeld()
    {
        // Without a bound setting, Alt is the key. Any other value is never held.
        var key = Key != null ? Key.Value : GridKey.Alt;
        switch (key)
        {
            case GridKey.Alt:
                return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            case GridKey.Ctrl:
                return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            case GridKey.Shift:
                return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            default:
                return false;
        }
    }

    public static bool Wanted(Player player)
    {
        // While the piece selection menu is open, the round is not wanted.
        return CropInHand(player) != null && !Hud.IsPieceSelectionVisible() && (ForceHeld || KeyHeld() || PadHeld());
    }

    // how far apart to put the centres: the crop's grow radius, plus the widest reach of the crop or
    // of anything it grows into, plus a small buffer
    public static float SpacingFor(Piece piece)
    {
        var plant = piece.GetComponent<Plant>();
        var reach = Reach(piece.gameObject, piece.transform);
        foreach (var grown in plant.m_grownPrefabs)
        {
            if (grown != null)
            {
                reach = Mathf.Max(reach, Reach(grown, grown.transform));
            }
        }
        // This is wider than the distance test in Check, so neighbours in the same round always
        // clear each other. With a grow radius of 0.5 and a reach of 0.3, the spacing is 0.9, just
        // past the 0.8 that Check refuses.
        return plant.m_growRadius + reach + Buffer;
    }

    // a solid collider's horizontal reach from its pivot once a prefab's own scale is applied; a
    // trigger never blocks anything, and a collider on some other layer only has to keep clear of
    // whatever lives there
    private static int SpaceMask
    {
        get
        {
            // Zero doubles as "not yet computed", so the mask is built on first use.
            if (_spaceMask == 0)
            {
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }
            return _spaceMask;
        }
    }
    private static int _spaceMask;

    // what counts as a roof keeping the sun off a crop
    private static int RoofMask
    {
        get
        {
            if (_roofMask == 0)
            {
                _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            }
            return _roofMask;
        }
    }
    private static int _roofMask;

    private static float Reach(GameObject root, Transform rootTransform)
    {
        float reach = 0f;
        foreach (var collider in root.GetComponentsInChildren<Collider>(true))
        {
            // << binds tighter than &, so this tests the collider's own layer bit against
            // SpaceMask.
            if (collider.isTrigger || (1 << collider.gameObject.layer & SpaceMask) == 0)
            {
                continue;
            }
            // a disabled child's collider is nothing any builder could be blocked by
            if (!collider.gameObject.activeSelf && collider.transform != rootTransform)
            {
                continue;
            }
            reach = Mathf.Max(reach, HorizontalReach(collider));
        }
        return reach;
    }

    private static float HorizontalReach(Collider collider)
    {
        var scale = collider.transform.lossyScale;
        // With uneven scaling, the larger of the two horizontal axes is used for every shape.
        var scaled = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        switch (collider)
        {
            case CapsuleCollider capsule:
                var capOut = new Vector2(capsule.center.x, capsule.center.z).magnitude;
                // Direction 1 is the Y axis, so an upright capsule reaches out by its radius only.
                // A lying one reaches out by half its height: radius 0.2, height 1 gives 0.5.
                var capRadius = capsule.direction == 1 ? capsule.radius : Mathf.Max(capsule.radius, capsule.height / 2f);
                return (capOut + capRadius) * scaled;
            case SphereCollider sphere:
                var sphOut = new Vector2(sphere.center.x, sphere.center.z).magnitude;
                return (sphOut + sphere.radius) * scaled;
            case BoxCollider box:
                var boxOut = new Vector2(box.center.x, box.center.z).magnitude;
                // This is half the box's diagonal in the ground plane: a 1 x 1 box reaches about
                // 0.707 beyond its centre offset.
                var boxHalf = new Vector2(box.size.x, box.size.z).magnitude / 2f;
                return (boxOut + boxHalf) * scaled;
            default:
                // Any other collider type, such as a mesh, counts as 0.2.
                return 0.2f;
        }
    }

    // how many of the crop the player can pay for, up to a full round
    public static int Affordable(Player player, Piece piece)
    {
        // Under the cheat or the free-build key, a full round is always affordable.
        if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
        {
            return Size * Size;
        }
        var most = Size * Size;
        foreach (var requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null || requirement.m_amount <= 0)
            {
                continue;
            }
            var have = player.GetInventory().CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            // Integer division: 7 in stock at 2 each allows 3. The smallest count across all
            // requirements wins, capped at 25.
            most = Mathf.Min(most, have / requirement.m_amount);
        }
        return Mathf.Max(0, most);
    }

    // works out every cell's status from the ghost the game has just placed, and shows the round
    public static void Refresh(Player player)
    {
        if (player != Player.m_localPlayer)
        {
            return;
        }
        var piece = Wanted(player) ? CropInHand(player) : null;
        var ghost = piece != null ? PlacementGhost(player) : null;
        // The facing is taken each time the round comes up. While it is up, only Turned changes
        // TurnSteps.
        if (piece != null && !_turnSet)
        {
            var look = player.GetLookDir();
            // Atan2(x, z) gives the look's compass angle from +z, snapped to the nearest of 16
            // steps. Looking along +x gives 90 / 22.5 = 4; looking along -x gives -4, and the
            // double modulo turns that into 12, since C#'s % keeps the sign.
            TurnSteps = (Mathf.RoundToInt(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg / 22.5f) % 16 + 16) % 16;
            _turnSet = true;
        }
        if (piece == null || ghost == null || !ghost.activeSelf)
        {
            // The round still counts as up while the ghost is hidden, but with no cells. Planting
            // then refuses with the generic message.
            Active = piece != null;
            // a round let go takes its facing from the look again when it next comes up
            _turnSet = piece != null;
            Cells.Clear();
            // Clones are hidden, not destroyed, so they can be reused when the ghost comes back.
            HideGhosts(0);
            return;
        }
        Active = true;
        Evaluate(player, piece, ghost.transform.position, ghost.transform.rotation, Facing, PlacementStatus(player));
        ShowGhosts(player, piece, ghost);
    }

    // a turn of the piece in hand (in sixteenths) turns the grid by the same number of steps
    public static void Turned(int before, int after)
    {
        if (after == before)
        {
            return;
        }
        // Only the difference between the rotations is added, so the grid keeps its own facing.
        // From 15, a turn from 0 to 1 gives (15 + 1) % 16 = 0; a turn back from 1 to 0 gives 14.
        TurnSteps = ((TurnSteps + after - before) % 16 + 16) % 16;
    }

    // evaluates a whole round, aimed at `facing`, with `middle` where the player is aiming the centre
    // and `middleTurn` the turn of the centre crop. `gameVerdict` is the ghost's own answer for the
    // aimed spot; without one the centre cell is measured like every other
    public static void Evaluate(Player player, Piece piece, Vector3 middle, Quaternion middleTurn, Quaternion facing, Player.PlacementStatus? gameVerdict)
    {
        Spacing = SpacingFor(piece);
        int left = Affordable(player, piece);
        Cells.Clear();

        for (int i = 0; i < Size * Size; i++)
        {
            var cell = Order[i];
            // The offset is turned by the facing. With Spacing 1 and facing 0, cell (1, 0) sits 1
            // along +x from the middle.
            var spot = middle + facing * new Vector3(cell.x * Spacing, 0f, cell.y * Spacing);
            var one = new Cell();
            // the cell the player is aiming carries the game's own turn on it; every other square is
            // turned at random
            one.Rotation = i == 0 ? middleTurn : Quaternion.Euler(0f, Turns[i] * 22.5f, 0f);
            // the grid is anchored on the ghost's spot, so its centre cell keeps the game's own
            // height rather than being probed again. The others sit `Spacing` apart and probe
            // ground of their own. A centre the game could not place reports the game's reason.
            if (cell == Vector2Int.zero && gameVerdict.HasValue)
            {
                one.Position = middle;
                // A Valid verdict still goes through Check, because the crop's own sun, biome and
                // space rules still apply.
                one.Why = gameVerdict.Value == Player.PlacementStatus.Valid ? Check(player, piece, middle) : MessageFor(gameVerdict.Value);
            }
            else
            {
                one.Why = Surface(player, piece, middle, spot, out one.Position) ?? Check(player, piece, one.Position);
            }

            if (one.Why == null)
            {
                // The post-decrement spends the budget in Order, so a short stock plants the inner
                // rings and refuses the outer ones. With left = 3, the first three passing cells
                // are kept and the rest get NoSeeds. Cells refused for other reasons cost nothing.
                if (left-- <= 0)
                {
                    one.Why = NoSeeds;
                }
            }
            one.Ok = one.Why == null;
            Cells.Add(one);
        }

        // the whole round or nothing: a cell that could not be planted spoils them all, so the
        // round is shown refused outright and nothing is planted
        if (AllOrNothing != null && AllOrNothing.Value && Cells.Any(c => !c.Ok))
        {
            var reason = Cells.First(c => !c.Ok).Why;
            for (int i = 0; i < Cells.Count; i++)
            {
                var blocked = Cells[i];
                blocked.Ok = false;
                if (blocked.Why == null)
                {
                    blocked.Why = reason;
                }
                Cells[i] = blocked;
            }
        }
    }

    // how far around a cell other crops are looked for, and how high above the higher of the aimed
    // spot and a cell's ground its probe starts
    private const float LookAhead = 4.0f;
    private const float RayStart = 1.2f;

    // where one grid cell actually stands: a probe straight down from above the higher of the aimed
    // spot and the cell's own ground, taking the nearest hit that is not a loose body. Only the
    // game's ground counts as somewhere a crop can go.
    private static string Surface(Player player, Piece piece, Vector3 middle, Vector3 spot, out Vector3 at)
    {
        at = spot;
        if (!ZoneSystem.instance.GetGroundHeight(spot, out var height))
        {
            return "$msg_invalidplacement";
        }
        var top = Mathf.Max(middle.y, height) + RayStart;
        // The ray starts 1.2 above the higher of the two heights and ends 2 below the lower. With
        // middle.y = 10 and ground at 12, it starts at 13.2 and runs 5.2, down to 8.
        var found = Physics.RaycastNonAlloc(new Vector3(spot.x, top, spot.z), Vector3.down, Hits, top - Mathf.Min(middle.y, height) + 2f, PlaceRayMask(player));
        RaycastHit? hit = null;
        for (int h = 0; h < found; h++)
        {
            if (Hits[h].collider == null || Hits[h].collider.attachedRigidbody != null)
            {
                continue;
            }
            // RaycastNonAlloc returns hits in no set order, so the nearest is picked by distance.
            // Only the first 32 hits are seen.
            if (!hit.HasValue || Hits[h].distance < hit.Value.distance)
            {
                hit = Hits[h];
            }
        }
        if (!hit.HasValue)
        {
            return "$msg_invalidplacement";
        }
        at = hit.Value.point;
        // the game's own ground; anything else is refused
        if (hit.Value.collider.GetComponent<Heightmap>() != null)
        {
            return null;
        }
        return piece.m_cultivatedGroundOnly ? "$msg_needcultivated" : "$msg_invalidplacement";
    }

    // the crop's own share of the game's placement and growing checks. Null when the crop may be
    // planted here.
    public static string Check(Player player, Piece piece, Vector3 at)
    {
        var plant = piece.GetComponent<Plant>();
        var heightmap = Heightmap.FindHeightmap(at);
        if (piece.m_cultivatedGroundOnly || piece.m_groundOnly || plant.m_needCultivatedGround)
        {
            if (heightmap == null)
            {
                return "$msg_invalidplacement";
            }
        }
        // This can rely on heightmap being non-null, because the check above has already returned
        // when it is null.
        if (piece.m_cultivatedGroundOnly || plant.m_needCultivatedGround)
        {
            if (!heightmap.IsCultivated(at))
            {
                return "$msg_needcultivated";
            }
        }
        if (!piece.m_allowedInDungeons && player.InInterior())
        {
            return "$msg_notindungeon";
        }
        if (Location.IsInsideNoBuildLocation(at))
        {
            return "$msg_nobuildzone";
        }
        if (!PrivateArea.CheckAccess(at))
        {
            return "$msg_privatezone";
        }
        if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(at) & piece.m_onlyInBiome) == Heightmap.Biome.None)
        {
            return "$msg_wrongbiome";
        }
        if (heightmap != null)
        {
            var biome = heightmap.GetBiome(at);
            if ((biome & plant.m_biome) == Heightmap.Biome.None)
            {
                return "$piece_plant_wrongbiome";
            }
            if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(at))
            {
                return "$piece_plant_toohot";
            }
            if (!plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !ShieldGenerator.IsInsideShield(at))
            {
                return "$piece_plant_toocold";
            }
        }
        if (Physics.Raycast(at, Vector3.up, 100f, RoofMask))
        {
            return "$piece_plant_nosun";
        }

        // never on top of anything else, nor close enough that growing would push something
        int count = Physics.OverlapSphereNonAlloc(at, plant.m_growRadius, Overlaps, SpaceMask);
        for (int i = 0; i < count; i++)
        {
            var other = Overlaps[i].GetComponent<Plant>();
            if (other == null || other.GetStatus() == Plant.Status.Healthy)
            {
                return "$piece_plant_nospace";
            }
        }
        // where this crop once grown touches another's once grown
        float reach = GrownReach(piece.gameObject);
        count = Physics.OverlapSphereNonAlloc(at, plant.m_growRadius + LookAhead, Overlaps, SpaceMask);
        for (int i = 0; i < count; i++)
        {
            var other = Overlaps[i].GetComponentInParent<Plant>();
            if (other == null)
            {
                continue;
            }
            var delta = other.transform.position - at;
            var distance = new Vector2(delta.x, delta.z).magnitude;
            // The test runs both ways on horizontal distance only: this crop's radius against the
            // other's grown reach, and the other's radius against this one's. Cells of the same
            // round are not planted yet, so only Spacing keeps them apart.
            if (distance < plant.m_growRadius + GrownReach(other.gameObject) || distance < other.m_growRadius + reach)
            {
                return "$piece_plant_nospace";
            }
        }
        return null;
    }

    // how far a crop reaches from its own centre once grown, taken from the registered prefab where
    // there is one and from the object itself otherwise. Cached per prefab.
    private static float GrownReach(GameObject crop)
    {
        // This is cached by prefab name for the life of the process.
        var name = Utils.GetPrefabName(crop);
        if (Reaches.TryGetValue(name, out var cached))
        {
            return cached;
        }
        var asset = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        var gauge = asset != null ? asset : crop;
        var reach = Reach(gauge, gauge.transform);
        var plant = gauge.GetComponent<Plant>();
        if (plant != null)
        {
            foreach (var grown in plant.m_grownPrefabs)
            {
                if (grown != null)
                {
                    reach = Mathf.Max(reach, Reach(grown, grown.transform));
                }
            }
        }
        Reaches[name] = reach;
        return reach;
    }

    // the game's own word for a refusal of the aimed spot
    private static string MessageFor(Player.PlacementStatus status)
    {
        switch (status)
        {
            case Player.PlacementStatus.NoBuildZone: return "$msg_nobuildzone";
            case Player.PlacementStatus.BlockedbyPlayer: return "$msg_blocked";
            case Player.PlacementStatus.PrivateZone: return "$msg_privatezone";
            case Player.PlacementStatus.MoreSpace: return "$msg_needspace";
            case Player.PlacementStatus.WrongBiome: return "$msg_wrongbiome";
            case Player.PlacementStatus.NeedCultivated: return "$msg_needcultivated";
            case Player.PlacementStatus.NeedDirt: return "$msg_needdirt";
            case Player.PlacementStatus.NotInDungeon: return "$msg_notindungeon";
            case Player.PlacementStatus.BlockedBySnow: return "$msg_snowtoodeep";
            case Player.PlacementStatus.BlockedByNoSnow: return "$msg_nosnow";
            default: return "$msg_invalidplacement";
        }
    }

    // copies of the game's own ghost, kept beside it while the round is up, one per cell besides
    // the centre. Kept in step rather than remade, since the centre moves every frame while aiming.
    private static void ShowGhosts(Player player, Piece piece, GameObject ghost)
    {
        // A different ghost name means a different piece, so the old clones are thrown away and
        // rebuilt from the new ghost.
        if (_ghostsFor != ghost.name)
        {
            DestroyGhosts();
            _ghostsFor = ghost.name;
        }
        // the game's own ghost stays the centre cell
        Paint(ghost.GetComponent<Piece>(), !Cells[0].Ok, -1);

        for (int i = 1; i < Cells.Count; i++)
        {
            // Ghosts[i - 1] belongs to Cells[i]. Clones are added one per loop pass, so Ghosts and
            // GhostRed stay aligned by index.
            if (Ghosts.Count < i)
            {
                // so the clone does not set itself up on the network
                ZNetView.m_forceDisableInit = true;
                GameObject one;
                try
                {
                    one = UnityEngine.Object.Instantiate(ghost);
                }
                finally
                {
                    // This is reset in finally, so a failing Instantiate cannot leave network
                    // setup turned off for everything else.
                    ZNetView.m_forceDisableInit = false;
                }
                // The clone takes the ghost's name in place of the one Unity gives it.
                one.name = ghost.name;
                Ghosts.Add(one);
                GhostRed.Add(false);
                // This is forced because the clone starts with whatever highlight the ghost had,
                // which the new false entry may not match.
                Paint(one.GetComponent<Piece>(), false, Ghosts.Count - 1, true);
            }
            var copy = Ghosts[i - 1];
            copy.transform.SetPositionAndRotation(Cells[i].Position, Cells[i].Rotation);
            if (!copy.activeSelf)
            {
                copy.SetActive(true);
            }
            Paint(copy.GetComponent<Piece>(), !Cells[i].Ok, i - 1);
        }
        // Clones beyond the cells in use are hidden.
        HideGhosts(Cells.Count - 1);
    }

    // the game's own highlight, but only repainted when the colour changes, or when forced
    private static void Paint(Piece piece, bool red, int index, bool force = false)
    {
        if (piece == null)
        {
            return;
        }
        // Index -1, the game's own ghost, is repainted every time.
        if (index >= 0 && !force && GhostRed[index] == red)
        {
            return;
        }
        piece.SetInvalidPlacementHeightlight(red);
        if (index >= 0)
        {
            GhostRed[index] = red;
        }
    }

    private static void HideGhosts(int keep)
    {
        for (int i = keep; i < Ghosts.Count; i++)
        {
            if (Ghosts[i] != null && Ghosts[i].activeSelf)
            {
                Ghosts[i].SetActive(false);
            }
        }
    }

    private static void DestroyGhosts()
    {
        foreach (var one in Ghosts)
        {
            if (one != null)
            {
                UnityEngine.Object.Destroy(one);
            }
        }
        Ghosts.Clear();
        GhostRed.Clear();
        _ghostsFor = null;
    }

    // Called from the game's own build path. Returns how many crops went in. The game's ghost is
    // brought up to date first, so the round is evaluated from where it stands now.
    public static int PlantGrid(Player player, Piece piece)
    {
        // Invoking the game's ghost update fires RefreshGrid, which rebuilds Cells. It must run
        // before PlantCells, or the round would be planted from the previous frame's cells.
        UpdateGhost.Invoke(player, new object[] { true });
        return PlantCells(player, piece);
    }

    // plants every cell that passed, takes the resources for the extra crops beyond the first, and
    // leaves the place rotation as it was
    public static int PlantCells(Player player, Piece piece)
    {
        var where = Cells.Where(c => c.Ok).ToList();
        if (where.Count == 0)
        {
            // Cells[0] is the centre, so the message shown is the aimed spot's reason. With no
            // cells at all, the generic refusal is shown.
            var why = Cells.Count > 0 ? Cells[0].Why : null;
            player.Message(MessageHud.MessageType.Center, why ?? "$msg_invalidplacement");
            return 0;
        }
        var inventory = player.GetInventory();
        var rotation = PlaceRotation(player);

        // This is worked out once and used for every crop in the round.
        bool noCost = (inventory.ItemCheated(piece.m_resources) || player.NoCostCheat()) && !PlayerProfile.s_bypassCheatChecks;
        for (int i = 0; i < where.Count; i++)
        {
            ZLog.Log("Placed " + piece.gameObject.name);
            Game.instance.IncrementPlayerStat(PlayerStatType.Builds, 1f, noCost);
            Game.instance.GetPlayerProfile().IncrementStatBuildPiecePlaced(piece.m_name, 1f, noCost);
            player.PlacePiece(piece, where[i].Position, where[i].Rotation, i == 0, noCost);
        }
        if (where.Count > 1 && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
        {
            // With 25 crops planted, resources for 24 are taken here. Nothing is taken under the
            // free-build key.
            player.ConsumeResources(piece.m_resources, 0, -1, where.Count - 1);
        }
        PlaceRotation(player) = rotation;
        // This tells FollowTurn's postfix to skip this frame, so the restored rotation is not read
        // as a turn.
        PlantedThisPress = true;
        Plugin.Log.LogDebug($"planted {where.Count} of {Cells.Count} {piece.name}");
        return where.Count;

    }
}

// Q and E turn the piece in hand; while the round is up the grid turns by the same steps
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
public static class FollowTurn
{
    private static readonly AccessTools.FieldRef<Player, int> PlaceRotation =
        AccessTools.FieldRefAccess<Player, int>("m_placeRotation");

    /// <summary>
    /// This rotation is compared in the postfix. The difference across one UpdatePlacement is the Q
    /// or E turn.
    /// </summary>
    private static void Prefix(Player __instance, out int __state)
    {
        __state = PlaceRotation(__instance);
        // the flag is what keeps a turn from being applied twice
        GridPlanting.PlantedThisPress = false;
    }

    private static void Postfix(Player __instance, int __state)
    {
        if (!GridPlanting.PlantedThisPress && __instance == Player.m_localPlayer && GridPlanting.Wanted(__instance))
        {
            GridPlanting.Turned(__state, PlaceRotation(__instance));
        }
    }
}

// the round is re-aimed each time the game moves its own ghost
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
public static class RefreshGrid
{
    private static bool _inside;

    private static void Postfix(Player __instance)
    {
        // the refresh may itself update the ghost
        if (_inside)
        {
            return;
        }
        _inside = true;
        try
        {
            // the round is aimed and painted from the corrected ghost, which is what the player is
            // being shown and what gets planted
            GridPlanting.Refresh(__instance);
        }
        finally
        {
            _inside = false;
        }
    }
}

// the place command: while the round is up, the whole grid is planted instead of the single piece
[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
public static class PlaceGrid
{
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (!GridPlanting.Wanted(__instance))
        {
            return true;
        }
        // the key might be down with something else in the hand; only the grid takes it
        if (GridPlanting.CropInHand(__instance) != piece)
        {
            // Returning true lets the game place the piece on its own.
            return true;
        }
        // Returning false skips the game's single placement. Success means at least one crop went
        // in.
        __result = GridPlanting.PlantGrid(__instance, piece) > 0;
        return false;
    }
}

// on a controller, the alt-keys button is read as released while the block button holds the round
// up with a crop in hand, so the two do not fight over placement
[HarmonyPatch]
public static class ControllerInput
{
    private static readonly MethodInfo GetButton = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) });
    private static readonly MethodInfo Instead = AccessTools.Method(typeof(ControllerInput), nameof(Button));

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement));
        yield return AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacementGhost));
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        foreach (var one in code)
        {
            // Every ZInput.GetButton(string) call in the two target methods is rerouted through
            // Button.
            if (one.Calls(GetButton))
            {
                one.operand = Instead;
            }
            yield return one;
        }
    }

    public static bool Button(string name)
    {
        if (name == "JoyAltKeys" && GridPlanting.PadHeld() && GridPlanting.CropInHand(Player.m_localPlayer) != null)
        {
            return false;
        }
        // Any button other than JoyAltKeys, or JoyAltKeys without the pad override and a crop,
        // reads as the game would read it.
        return ZInput.GetButton(name);
    }
}
