/*
 * Runs whole play sessions from command scripts and checks what the player would see. Each test
 * passes Play.Session newline-separated commands, and sometimes config lines as a second argument.
 * Play.Shows splits the printed output into one list of lines for each show command, in order.
 * Ghost and crop lines give two ground coordinates to two decimals. Scripts that start with
 * Play.IronCultivator begin with an Iron Cultivator in the inventory.
 */
using System.IO;
using System.Linq;
using BrasaVo.IronCultivator;
using HarmonyLib;
using Xunit;

// one test a job, each a session of the stand-in game with the plug-in that its loader loads
public class Jobs
{
    [Fact]
    public void TheGameLoadsThePlugInWithItsSettingsBoundAndThePlacementPatched()
    {
        // An empty script only loads the game, and loading writes the config file with the
        // defaults checked below.
        Assert.Contains("Loading [Iron Cultivator 1.0.0]", Play.Session(""));
        var config = File.ReadAllText(Play.Config);
        Assert.Contains("Key = Alt", config);
        Assert.Contains("ControllerBlock = false", config);
        Assert.Contains("AllOrNothing = false", config);

        // The bound settings must match the defaults written to the file.
        Play.NewWorld();
        Assert.Equal(GridKey.Alt, GridPlanting.Key.Value);
        Assert.False(GridPlanting.ControllerBlock.Value || GridPlanting.AllOrNothing.Value);
        // Sorting makes the check independent of the order Harmony reports in, and Equal fails on
        // any fifth patched method.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Equal(new[] { "ObjectDB.Awake", "Player.TryPlacePiece", "Player.UpdatePlacement", "Player.UpdatePlacementGhost" }, patched.OrderBy(m => m));
    }

    [Fact]
    public void TheGamesCultivatorPlacesOneCropWhateverKeyIsHeld()
    {
        // The plain Cultivator ignores the held key: one crop at the aimed spot, and three seeds
        // fall to two.
        var show = Play.Shows(Play.Session("give Cultivator\ngive CarrotSeeds 3\nequip Cultivator\nselect sapling_carrot\ncultivate 0 0 3\nhold alt\nplace\nshow\n"))[0];
        Assert.Equal(new[] { "ghost 0.00 0.00 green", "crop sapling_carrot 0.00 0.00", "inventory: Cultivator x1, Carrot seeds x2" }, show);
    }

    [Fact]
    public void IronAndCoreWoodCraftTheIronCultivatorAndTheCultivatorKeepsItsBronze()
    {
        // Wood and bronze alone are refused with the missing-requirement message and nothing is
        // taken. After iron is added both crafts succeed and leave no material behind.
        var output = Play.Session("give RoundLog 10\ngive Bronze 5\ncraft BrasaVo_IronCultivator\nshow\ngive Iron 5\ncraft BrasaVo_IronCultivator\ncraft Cultivator\nshow\n");
        var shows = Play.Shows(output);
        Assert.Contains("$msg_missingrequirement", output);
        Assert.Equal("inventory: Core wood x10, Bronze x5", shows[0].Single());
        Assert.Equal("inventory: Iron Cultivator x1, Cultivator x1", shows[1].Single());
    }

    [Fact]
    public void TheKeyShowsTheRoundAsGhostsColouredByTheCropsRules()
    {
        // With carrot spacing of 0.8 the five by five round reaches 1.6 from the centre, so the
        // rock at (1.6, -1.6) lies in a corner cell.
        var shows = Play.Shows(Play.Session(Play.IronCultivator + "give CarrotSeeds 25\nput Rock 1.6 -1.6\nhold alt\nshow\nrelease alt\nshow\ngive BeechSeeds 25\nselect Beech_Sapling\nhold alt\nshow\n"));
        var ghosts = shows[0].Where(l => l.StartsWith("ghost")).ToList();
        Assert.Equal(25, ghosts.Count);
        Assert.Contains("ghost 0.80 0.00 green", ghosts);
        // the rock's cell and the three that it stands too close to
        Assert.Equal(new[] { "ghost 0.80 -0.80 red", "ghost 0.80 -1.60 red", "ghost 1.60 -0.80 red", "ghost 1.60 -1.60 red" }, ghosts.Where(g => g.EndsWith("red")).OrderBy(g => g));
        // Releasing the key drops back to the game's single ghost.
        Assert.Single(shows[1], l => l.StartsWith("ghost"));
        // Beech saplings need wider spacing, so the first cell along x moves out to 2.6.
        Assert.Contains(shows[2], l => l.StartsWith("ghost 2.60 0.00"));
    }

    [Fact]
    public void QAndETurnTheRoundAboutTheAimedSpot()
    {
        // it faces the look each time it comes up, 45 then 90 degrees here, and follows a turn from the next frame
        var shows = Play.Shows(Play.Session(Play.IronCultivator + "give CarrotSeeds 25\nlook 1 1\nhold alt\nshow\nturn e\nframe\nshow\nturn q\nturn q\nframe\nshow\nrelease alt\nlook 1 0\nhold alt\nshow\n"));
        // A look of (1, 1) faces 45 degrees, and a ring cell 0.8 away lands at 0.8 × cos 45° ≈
        // 0.57 on each axis.
        Assert.Contains("ghost 0.57 -0.57 green", shows[0]);
        // One E step adds 22.5 degrees, making 67.5: 0.8 × cos 67.5° ≈ 0.31 and 0.8 × sin 67.5° ≈
        // 0.74.
        Assert.Contains("ghost 0.31 -0.74 green", shows[1]);
        // Two Q steps from 67.5 give 22.5 degrees, which swaps the two figures.
        Assert.Contains("ghost 0.74 -0.31 green", shows[2]);
        // Bringing the round up again faces the new look straight along x, and the earlier turns
        // are dropped.
        Assert.Contains("ghost 0.80 0.00 green", shows[3]);
    }

    [Fact]
    public void PlacePlantsTheGreenCellsForOneSeedEachTheInnerRingsFirst()
    {
        // Ten seeds cover the centre, its ring of eight, and one cell of the sixteen in the outer
        // ring.
        var show = Play.Shows(Play.Session(Play.IronCultivator + "give CarrotSeeds 10\nhold alt\nplace\nshow\n"))[0];
        var crops = show.Where(l => l.StartsWith("crop sapling_carrot")).ToList();
        Assert.Equal(10, crops.Count);
        // the centre and its ring, and one of the outer ring
        Assert.Single(crops, c => c.Contains("1.60"));
        Assert.Equal("inventory: Iron Cultivator x1", show.Last());
    }

    [Fact]
    public void TheKeyOfTheConfigFileHoldsTheRoundUp()
    {
        // With Key = Ctrl, Alt no longer brings the round up.
        var shows = Play.Shows(Play.Session(Play.IronCultivator + "give CarrotSeeds 25\nhold alt\nshow\nrelease alt\nhold ctrl\nshow\n", "Key = Ctrl\n"));
        Assert.Single(shows[0], l => l.StartsWith("ghost"));
        Assert.Equal(25, shows[1].Count(l => l.StartsWith("ghost")));
    }

    [Fact]
    public void AllOrNothingRefusesTheWholeRoundForOneRedCell()
    {
        // The rock turns every cell red, so no crop is planted and all 25 seeds stay.
        var show = Play.Shows(Play.Session(Play.IronCultivator + "give CarrotSeeds 25\nput Rock 1.6 -1.6\nhold alt\nplace\nshow\n", "AllOrNothing = true\n"))[0];
        Assert.Equal(25, show.Count(l => l.StartsWith("ghost") && l.EndsWith("red")));
        Assert.Equal("inventory: Iron Cultivator x1, Carrot seeds x25", show.Single(l => !l.StartsWith("ghost")));
    }

    [Theory]
    [InlineData("true", 25)]
    [InlineData("false", 0)]
    public void OnAPadTheBlockButtonHoldsTheRoundWhenControllerBlockIs(string controllerBlock, int planted)
    {
        // Only with ControllerBlock true does the pad's block button bring up all 25. With it
        // false, this script plants nothing.
        var show = Play.Shows(Play.Session(Play.IronCultivator + "give CarrotSeeds 25\npad on\nhold padblock\nplace\nshow\n", $"ControllerBlock = {controllerBlock}\n"))[0];
        Assert.Equal(planted, show.Count(l => l.StartsWith("crop")));
    }
}
