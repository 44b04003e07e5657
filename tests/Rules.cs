/*
 * Checks the single rules of GridPlanting by calling its methods directly, mostly in a world built
 * inside the test process. xUnit makes a new instance for each test, so every test gets a new
 * world, the carrot sapling prefab and the heightmap under the origin. The constructor cultivates
 * a circle of radius 30 around the origin, so planting there is allowed unless a test undoes it.
 * Each test changes one thing on the world, prefab or player. It then compares a method's result,
 * or the Cells, TurnSteps and Facing state that the method leaves.
 */
using System;
using System.Linq;
using BrasaVo.IronCultivator;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// the rules that the jobs rest on, each test in a new world of the stand-in game in this process
public class Rules
{
    private readonly Player _player = Play.NewWorld();
    private readonly Piece _carrot = Play.Prefab<Piece>("sapling_carrot");
    private readonly Heightmap _ground = Heightmap.FindHeightmap(Vector3.zero);

    public Rules()
    {
        // The entry is a centre and a radius. Every cell of a round at the origin lies inside it,
        // while the x of 40 used below lies outside it.
        _ground.m_cultivated.Add((Vector3.zero, 30f));
    }

    /// <summary>
    /// Copies a registered prefab onto the x axis at height 0.
    /// </summary>
    private static GameObject Spawn(string name, float x)
    {
        var thing = Object.Instantiate(ZNetScene.instance.GetPrefab(name));
        thing.transform.position = new Vector3(x, 0f, 0f);
        return thing;
    }

    [Theory]
    [InlineData("lying capsule", 0.5f)]
    [InlineData("box", 0.7071f)]
    [InlineData("sphere", 0.6f)]
    [InlineData("scaled", 1.2f)]
    [InlineData("trigger", 0f)]
    [InlineData("terrain", 0f)]
    [InlineData("disabled child", 0f)]
    public void SpacingIsTheGrowRadiusPlusTheWidestSolidReachPlusABuffer(string shape, float reach)
    {
        // The expected spacing is 1 for the grow radius, plus the shape's reach, plus 0.1 of
        // buffer. Trigger colliders, terrain-layer crops and colliders on inactive children add no
        // reach.
        var crop = new GameObject(shape) { layer = LayerMask.NameToLayer(shape == "terrain" ? "terrain" : "piece") };
        crop.transform.localScale = new Vector3(1f, 1f, shape == "scaled" ? 2f : 1f);
        crop.AddComponent<Plant>();
        var part = shape == "disabled child" ? new GameObject("part") { layer = crop.layer } : crop;
        if (part != crop)
        {
            part.transform.SetParent(crop.transform);
            part.SetActive(false);
        }
        // A lying capsule has direction 0, along x, so its reach is half its height of 1, which is
        // 0.5.
        if (shape.EndsWith("capsule"))
        {
            var capsule = part.AddComponent<CapsuleCollider>();
            (capsule.radius, capsule.height, capsule.direction) = (0.2f, 1f, shape == "lying capsule" ? 0 : 1);
        }
        else if (shape == "box")
        {
            // A default unit box reaches its corner in x and z: √(0.5² + 0.5²) ≈ 0.7071.
            part.AddComponent<BoxCollider>();
        }
        else
        {
            // The sphere's centre is √(0.3² + 0.4²) = 0.5 off, plus a radius of 0.1, giving 0.6.
            // The z scale of 2 doubles that to 1.2.
            var sphere = part.AddComponent<SphereCollider>();
            (sphere.center, sphere.radius, sphere.isTrigger) = (new Vector3(0.3f, 0f, 0.4f), 0.1f, shape == "trigger");
        }
        // Compared to three decimals.
        Assert.Equal(1f + reach + 0.1f, GridPlanting.SpacingFor(crop.AddComponent<Piece>()), 3);
    }

    [Theory]
    [InlineData("cheat", 25)]
    [InlineData("nobuildcost", 25)]
    [InlineData("", 3)]
    public void AffordableIsWhatTheStockPaysForUpToAWholeRound(string free, int crops)
    {
        // Seven seeds at two a crop pay for three crops, rounded down. The iron requirement of
        // zero must not limit the count.
        _player.GetInventory().AddItem("CarrotSeeds", 7);
        _carrot.m_resources = new[] { new Piece.Requirement { m_resItem = Play.Prefab<ItemDrop>("CarrotSeeds"), m_amount = 2 }, new Piece.Requirement { m_resItem = Play.Prefab<ItemDrop>("Iron"), m_amount = 0 } };
        // Either the player's no-cost flag or the nobuildcost global key lifts the limit to a full
        // round of 25.
        _player.m_noPlacementCost = free == "cheat";
        ZoneSystem.instance.m_globalKeys.Add(free);
        Assert.Equal(crops, GridPlanting.Affordable(_player, _carrot));
    }

    [Theory]
    [InlineData("off the ground", 0f, "$msg_invalidplacement")]
    [InlineData("not cultivated", 0f, "$msg_needcultivated")]
    [InlineData("in a dungeon", 0f, "$msg_notindungeon")]
    [InlineData("Location", 0f, "$msg_nobuildzone")]
    [InlineData("PrivateArea", 0f, "$msg_privatezone")]
    [InlineData("only in mountains", 0f, "$msg_wrongbiome")]
    [InlineData("Swamp", 0f, "$piece_plant_wrongbiome")]
    [InlineData("AshLands", 0f, "$piece_plant_toohot")]
    [InlineData("ShieldGenerator", 0f, null)]
    [InlineData("Mountain", 0f, "$piece_plant_toocold")]
    [InlineData("Roof", 0f, "$piece_plant_nosun")]
    [InlineData("Rock", 0.6f, "$piece_plant_nospace")]
    [InlineData("healthy plant", 0.7f, "$piece_plant_nospace")]
    [InlineData("sick plant", 0.7f, null)]
    [InlineData("Beech_Sapling", 1f, "$piece_plant_nospace")]
    [InlineData("small Beech_Sapling", 0.8f, "$piece_plant_nospace")]
    public void CheckRefusesACellWhereTheGameWould(string there, float x, string why)
    {
        // Each case sets up one condition, and Check must return the game's message key for it, or
        // null where nothing refuses the cell.
        var plant = _carrot.GetComponent<Plant>();
        switch (there)
        {
            case "not cultivated":
                _ground.m_cultivated.Clear();
                break;
            case "in a dungeon":
                // Height 5000 counts as being in a dungeon.
                _player.transform.position = new Vector3(0f, 5000f, 0f);
                break;
            case "only in mountains":
                _carrot.m_onlyInBiome = Heightmap.Biome.Mountain;
                break;
            case "Swamp":
                _ground.m_biome = Heightmap.Biome.Swamp;
                break;
            case "AshLands":
            case "Mountain":
            case "ShieldGenerator":
                // Matching the ground's biome to the plant's still gives the too-hot or too-cold
                // message. In the ShieldGenerator case, the component added below removes the heat
                // refusal.
                _ground.m_biome = plant.m_biome = there == "Mountain" ? Heightmap.Biome.Mountain : Heightmap.Biome.AshLands;
                break;
            case "healthy plant":
            case "sick plant":
                // its trigger is within the grow radius, but it is too far off to grow into
                var other = new GameObject(there) { layer = LayerMask.NameToLayer("piece") };
                other.transform.position = new Vector3(x, 0f, 0f);
                var trigger = other.AddComponent<SphereCollider>();
                (trigger.isTrigger, trigger.radius) = (true, 0.3f);
                var sick = other.AddComponent<Plant>();
                (sick.m_status, sick.m_growRadius) = (there == "sick plant" ? Plant.Status.NoSun : Plant.Status.Healthy, 0f);
                break;
            case "Roof":
            case "Rock":
            case "Beech_Sapling":
                Spawn(there, x);
                break;
            case "small Beech_Sapling":
                // Even with a grow radius of 0.1, a beech at 0.8 still refuses the cell.
                Spawn("Beech_Sapling", x).GetComponent<Plant>().m_growRadius = 0.1f;
                break;
        }
        // Where the case name is also a type in the game's assembly, a bare object carrying that
        // component is created, for example a Location for the no-build-zone message.
        if (typeof(Plant).Assembly.GetType(there) is Type circle)
        {
            new GameObject(there).AddComponent(circle);
        }
        // Off the ground at x 40, the result is invalid placement rather than the cultivation
        // message.
        Assert.Equal(why, GridPlanting.Check(_player, _carrot, new Vector3(there == "off the ground" ? 40f : 0f, 0f, 0f)));
    }

    [Theory]
    [InlineData("sapling_carrot", "off the ground", "$msg_invalidplacement")]
    [InlineData("sapling_carrot", "cart", null)]
    [InlineData("sapling_carrot", "Rock", "$msg_needcultivated")]
    [InlineData("Beech_Sapling", "Rock", "$msg_invalidplacement")]
    public void EachCellStandsOnTheNearestSolidHitWhichMustBeTheGamesGround(string crop, string over, string why)
    {
        // The free-build key keeps the seed count from deciding the result.
        ZoneSystem.instance.m_globalKeys.Add("nobuildcost");
        if (over == "Rock")
        {
            // The carrot cell then stands on the rock and is not cultivated, while the beech gets
            // invalid placement.
            Spawn(over, 0f);
        }
        else if (over == "cart")
        {
            // a loose body above the ground, on a layer that the probe sees
            var cart = new GameObject(over) { layer = LayerMask.NameToLayer("vehicle") };
            cart.AddComponent<Rigidbody>();
            (cart.AddComponent<BoxCollider>().center, cart.GetComponent<BoxCollider>().size) = (new Vector3(0f, 1f, 0f), Vector3.one * 0.2f);
        }
        // Cells[0] is the centre cell, at the point that was passed in.
        GridPlanting.Evaluate(_player, Play.Prefab<Piece>(crop), new Vector3(over == "off the ground" ? 40f : 0f, 0f, 0f), Quaternion.identity, Quaternion.identity, null);
        // The cart, a loose body 1 above the ground, is passed over, and the cell stands on the
        // ground below it.
        Assert.Equal(why, GridPlanting.Cells[0].Why);
    }

    [Fact]
    public void TurnsWrapRoundSixteenStepsBothWaysAndTurnTheFacing()
    {
        // The results fit the first argument counting Q steps back and the second counting E steps
        // forward, modulo 16. This call sets 15 whatever TurnSteps held, the next wraps 16 to 0,
        // and the one after wraps −1 to 15.
        GridPlanting.Turned(GridPlanting.TurnSteps, 15);
        GridPlanting.Turned(0, 1);
        Assert.Equal(0, GridPlanting.TurnSteps);
        GridPlanting.Turned(1, 0);
        Assert.Equal(15, GridPlanting.TurnSteps);
        // Fifteen steps of 22.5 degrees make 337.5 degrees. Unity's turn about y takes (1, 0, 0)
        // to (cos 337.5°, −sin 337.5°) = (0.924, 0.383).
        var along = GridPlanting.Facing * new Vector3(1f, 0f, 0f);
        Assert.Equal((0.924f, 0.383f), ((float)Math.Round(along.x, 3), (float)Math.Round(along.z, 3)));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("another player", false)]
    [InlineData("dead", false)]
    [InlineData("no plant", false)]
    [InlineData("VineAsh_sapling", false)]
    [InlineData("piece menu", false)]
    public void TheRoundIsWantedOnlyForAStandingCropInTheIronCultivator(string but, bool wanted)
    {
        var player = _player;
        _player.GetInventory().AddItem(IronCultivatorItem.PrefabName, 1);
        var tool = _player.GetInventory().m_inventory[0];
        var table = tool.m_shared.m_buildPieces;
        table.m_selectedPiece = but == "no plant" ? new GameObject(but).AddComponent<Piece>() : Play.Prefab<Piece>(but == "VineAsh_sapling" ? but : "sapling_carrot");
        // Left Alt counts as the default Alt key being held.
        Input.Held.Add(KeyCode.LeftAlt);
        Hud.s_pieceSelectionVisible = but == "piece menu";
        _player.m_dead = but == "dead";
        _player.EquipItem(tool);
        if (but == "another player")
        {
            // The same tool equipped by a different player must not bring the round up for that
            // player.
            player = new GameObject(but).AddComponent<Player>();
            player.EquipItem(tool);
        }
        Assert.Equal(wanted, GridPlanting.Wanted(player));
    }

    [Theory]
    [InlineData("", 6)]
    [InlineData("nobuildcost", 30)]
    public void TheRoundTakesSeedsForTheCropsBeyondTheFirstAndNoneUnderTheFreeBuildKey(string key, int left)
    {
        ZoneSystem.instance.m_globalKeys.Add(key);
        _player.GetInventory().AddItem("CarrotSeeds", 30);
        // At one seed a crop the round plants 25 but charges 24, so 30 seeds leave 6. Under
        // nobuildcost all 30 stay.
        GridPlanting.Evaluate(_player, _carrot, Vector3.zero, Quaternion.identity, Quaternion.identity, null);
        Assert.Equal(25, GridPlanting.PlantCells(_player, _carrot));
        Assert.Equal(left, _player.GetInventory().CountItems("$item_carrotseeds"));
    }

    [Fact]
    public void WithNoGreenCellPlaceTakesNothingAndGivesTheCentresReason()
    {
        // Aiming at (10, 10) leaves every cell uncultivated, so place reports the centre's reason
        // and all 25 seeds remain.
        var output = Play.Session(Play.IronCultivator + "give CarrotSeeds 25\naim 10 10\nhold alt\nplace\nshow\n");
        Assert.Contains("$msg_needcultivated", output);
        Assert.Equal("inventory: Iron Cultivator x1, Carrot seeds x25", Play.Shows(output)[0].Last());
    }
}
