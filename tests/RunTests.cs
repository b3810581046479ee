/*
 * Tests drive Run only through its public methods: New builds a seeded run, Place and Remove move
 * dice between hand slots and board cells, Preview and Commit score lines, Chip spends chisel
 * charges, and BuyTile, BuyDie and Advance work the shop. The helpers Wide, Play, Stone and Shop
 * set boards to known states so each assertion can check exact scores, phases and counts. Fixed
 * seeds keep every random draw repeatable.
 */
using System;
using System.Linq;
using Xunit;

namespace MosaicRoll.ThreeD.Tests;

public class RunTests
{
    /// <summary>A new run on an empty 3 × 3 board, as from stage 1 on.</summary>
    static Run Wide(params Perk[] perks)
    {
        Run run = Run.New(new Random(1));
        // New gives a 2-row board. Wide overwrites Rows and Board with an empty 9-cell grid and
        // keeps the dealt hand.
        run.Rows = 3; run.Board = new Die[9]; run.Perks.AddRange(perks);
        return run;
    }

    /// <summary>Deals the given dice into the hand and places them on the cells, the way Game3D does.</summary>
    static Run Play(Run run, params (int cell, int value, Glaze glaze)[] dice)
    {
        for (int slot = 0; slot < dice.Length; slot++)
        {
            run.Hand[slot] = new Die(slot, dice[slot].value, dice[slot].glaze);
            // Each die goes into the slot matching its position in the argument list. Asserting on
            // Place makes a rejected placement fail the test at once, instead of leaving the die
            // in the hand unnoticed.
            Assert.True(run.Place(slot, dice[slot].cell));
        }
        return run;
    }

    /// <summary>
    /// Marks a die as stone directly, without a Commit, so tests can seed boards with old stones.
    /// </summary>
    static Die Stone(int value, Glaze glaze = Glaze.Clay) { return new Die(0, value, glaze) { Stone = true }; }

    /// <summary>A stage-0 run that reached its goal with 2, 3, 4 on the top row and 3 turns left.</summary>
    static Run Shop()
    {
        // Points start at 40, so the 22-point opening Escalera lifts them to 62, past the stage-0
        // goal of 46.
        Run run = Run.New(new Random(3)); run.Points = 40;
        run.Place(0, 0); run.Place(1, 1); run.Place(2, 2); run.Commit(new Random(4));
        return run;
    }

    [Fact]
    public void NewGameStartsOnTheFixedStageZero()
    {
        Run run = Run.New(new Random(1));
        Assert.Equal((0, 2, 46, Phase.Play, 4, 12), (run.Stage, run.Rows, run.Goal, run.Phase, run.Turns, run.Bag.Count));
        Assert.Equal(new[] { 2, 3, 4, 5 }, run.Hand.Select(die => die.Value));
        Assert.Equal(new[] { Glaze.Cobalt, Glaze.Honey, Glaze.Cobalt, Glaze.Olive }, run.Hand.Select(die => die.Glaze));
        Assert.True(run.IsValid());
    }

    [Fact]
    public void PlacedDiceGoBackToTheirOwnSlot()
    {
        Run run = Run.New(new Random(1));
        Die die = run.Hand[2];
        Assert.True(run.Place(2, 4));
        Assert.Same(die, run.Board[4]); Assert.Null(run.Hand[2]);
        // Place fails on an occupied cell, on an empty slot, on a cell beyond the 6-cell board and
        // on a slot outside the 4-slot hand.
        Assert.False(run.Place(1, 4));
        Assert.False(run.Place(2, 5));
        Assert.False(run.Place(0, 6)); Assert.False(run.Place(4, 0)); Assert.False(run.Place(-1, 0));
        Assert.True(run.Remove(4));
        Assert.Same(die, run.Hand[2]); Assert.Null(run.Board[4]);
        run.Board[0] = Stone(3);
        // Remove refuses stones and empty cells.
        Assert.False(run.Remove(0)); Assert.False(run.Remove(1));
    }

    [Fact]
    public void TheOpeningEscaleraScoresTwentyTwoAndTurnsToStone()
    {
        Run run = Run.New(new Random(1));
        // Committing an empty board returns null and costs no turn.
        Assert.Null(run.Commit(new Random(2)));
        Assert.Equal(4, run.Turns);
        run.Place(0, 0); run.Place(1, 1); run.Place(2, 2);
        Score preview = run.Preview();
        Match match = Assert.Single(preview.Matches);
        // Preview adds face pips to match points: 2+3+4 = 9 pips plus 13 for the row Escalera
        // gives 22.
        Assert.Equal((9, 22, "Escalera", 13, false), (preview.Pips, preview.Total, match.Name, match.Points, match.Column));
        Score score = run.Commit(new Random(2));
        Assert.Equal((22, 22, 3, 22), (score.Total, run.Points, run.Turns, run.LastScore));
        Assert.True(run.Board.Take(3).All(die => die.Stone));
        Assert.Equal(4, run.Hand.Count(die => die != null));
        Assert.Empty(run.Hand.Select(die => die.BagId).Intersect(new[] { 0, 1, 4 }));
        Assert.True(run.IsValid());
    }

    [Fact]
    public void LinesScoreTheirCombinations()
    {
        (string, int, bool) Only(Run run) { Match match = Assert.Single(run.Preview().Matches); return (match.Name, match.Points, match.Column); }
        // Cells run row by row, so 0-2 is the top row. Mixed glazes keep each pattern to its plain
        // bonus, and three clay sixes combine Trío and colour into 23.
        Assert.Equal(("Pareja", 9, false), Only(Play(Wide(), (0, 4, Glaze.Cobalt), (1, 4, Glaze.Honey), (2, 5, Glaze.Olive))));
        Assert.Equal(("Trío", 15, false), Only(Play(Wide(), (3, 3, Glaze.Cobalt), (4, 3, Glaze.Honey), (5, 3, Glaze.Olive))));
        Assert.Equal(("Escalera", 13, false), Only(Play(Wide(), (6, 5, Glaze.Cobalt), (7, 4, Glaze.Honey), (8, 3, Glaze.Olive))));
        Assert.Equal(("Línea", 3, false), Only(Play(Wide(), (0, 2, Glaze.Cobalt), (1, 4, Glaze.Honey), (2, 6, Glaze.Olive))));
        Assert.Equal(("Monocolor", 11, false), Only(Play(Wide(), (0, 1, Glaze.Honey), (1, 5, Glaze.Honey), (2, 2, Glaze.Honey))));
        Assert.Equal(("Trío + color", 23, false), Only(Play(Wide(), (0, 6, Glaze.Clay), (1, 6, Glaze.Clay), (2, 6, Glaze.Clay))));
        // On the 2-row board, cells 0 and 3 form a column, and two dice are enough for a Pareja.
        Assert.Equal(("Pareja", 9, true), Only(Play(Run.New(new Random(1)), (0, 4, Glaze.Cobalt), (3, 4, Glaze.Honey))));

        // Old stones never score again on their own, and a stone in a line blocks its colour.
        Run stones = Wide(); stones.Board[0] = Stone(2); stones.Board[1] = Stone(3); stones.Board[2] = Stone(4);
        Score alone = Play(stones, (8, 6, Glaze.Clay)).Preview();
        // Only the new six counts: 6 pips and no match, so the stones add neither pips nor a
        // bonus.
        Assert.Equal((6, 0), (alone.Total, alone.Matches.Count));
        Run stained = Wide(); stained.Board[0] = Stone(1, Glaze.Honey);
        // Three honey glazes would make Monocolor, but the honey stone in the row drops the result
        // to Línea.
        Assert.Equal(("Línea", 3, false), Only(Play(stained, (1, 5, Glaze.Honey), (2, 2, Glaze.Honey))));
    }

    [Fact]
    public void TheChiselSpendsAChargeOnAStone()
    {
        Run run = Run.New(new Random(1));
        run.Place(0, 0); run.Place(1, 1); run.Place(2, 2); run.Commit(new Random(2));
        // Chip fails on an empty cell and on a live die, and succeeds only on a stone.
        Assert.False(run.Chip(3));
        run.Place(0, 3);
        Assert.False(run.Chip(3));
        Assert.True(run.Chip(0));
        Assert.Equal((1, 0), (run.Chisels, run.Gold)); Assert.Null(run.Board[0]);
        run.Perks.Add(Perk.Midas);
        Assert.True(run.Chip(1));
        // Each chip spends one charge. With Midas owned, a chip also yields 2 gold, and at zero
        // charges Chip fails.
        Assert.Equal((0, 2), (run.Chisels, run.Gold));
        Assert.False(run.Chip(2));
    }

    [Fact]
    public void StagesEndInTheShopAWinOrALoss()
    {
        Run shop = Shop();
        // Reaching the goal clears the hand, records the stage's points as a result and opens the
        // shop.
        Assert.Equal((Phase.Shop, 10, 62), (shop.Phase, shop.Gold, shop.Points));
        Assert.Equal(new[] { 62 }, shop.Results);
        Assert.All(shop.Hand, Assert.Null);
        Assert.True(shop.IsValid());

        Run last = Wide(); last.Stage = 2; last.Results.AddRange(new[] { 50, 70 }); last.Points = 83;
        last.Place(0, 0); last.Commit(new Random(2));
        // Clearing stage 2 ends the run as Won and adds a third result.
        Assert.Equal(Phase.Won, last.Phase); Assert.Equal(3, last.Results.Count);

        Run late = Run.New(new Random(1)); late.Turns = 1;
        late.Place(0, 0); late.Commit(new Random(2));
        // Running out of turns short of the goal loses the run and records no result.
        Assert.Equal(Phase.Lost, late.Phase); Assert.Empty(late.Results);

        foreach (int charges in new[] { 1, 0 })
        {
            Run full = Run.New(new Random(1)); full.Chisels = charges;
            for (int cell = 0; cell < 5; cell++) full.Board[cell] = Stone(1);
            // Slot 3 fills the last free cell of the 6-cell board. With a charge left play goes
            // on, and with none the run is lost. In both cases the turn is spent.
            full.Place(3, 5); full.Commit(new Random(2));
            Assert.Equal(charges == 0 ? Phase.Lost : Phase.Play, full.Phase);
            Assert.Equal(3, full.Turns);
        }
    }

    [Fact]
    public void TheShopSellsTilesAndDiceThenAdvances()
    {
        Run run = Shop();
        Assert.Equal(new[] { Perk.Chisel, Perk.Midas, Perk.Mortar }, run.TileStock);
        Assert.False(run.BuyTile(Perk.Relief));
        Assert.True(run.BuyTile(Perk.Chisel));
        // A tile that isn't stocked, or has already been bought, can't be bought. The chisel costs
        // 4 of the 10 gold.
        Assert.False(run.BuyTile(Perk.Chisel));
        Assert.Equal(6, run.Gold);
        Assert.True(run.BuyDie(0));
        Assert.False(run.BuyDie(0));
        Assert.Equal((2, 13), (run.Gold, run.Bag.Count));
        Assert.Equal(Run.Dice[0].Die.Faces, run.Bag[12].Faces);
        // The bought die costs 4 more gold and joins the bag with faces equal to the catalog die's
        // faces but in a separate array, so the catalog entry isn't shared.
        Assert.NotSame(Run.Dice[0].Die.Faces, run.Bag[12].Faces);
        Assert.False(run.BuyTile(Perk.Midas));
        // With 2 gold left, both further purchases fail.
        Assert.False(run.BuyDie(1));
        Assert.True(run.IsValid());

        run.Advance(new Random(5));
        // Advance moves to stage 1 with a 3-row board, zeroes points and restores 4 turns. It
        // keeps the gold, and the owned Chisel tile raises charges to 3.
        Assert.Equal((1, 3, 9, Phase.Play, 3, 0, 4, 2), (run.Stage, run.Rows, run.Board.Length, run.Phase, run.Chisels, run.Points, run.Turns, run.Gold));
        Assert.Equal(new[] { Perk.Chisel }, run.Perks);
        Assert.Equal(4, run.Hand.Count(die => die != null));
        Assert.True(run.IsValid());

        Run crowded = Shop(); crowded.Gold = 100; crowded.Perks.AddRange(new[] { Perk.Relief, Perk.Pigment, Perk.Mold });
        // A run already holding three tiles can't buy another, even with 100 gold.
        Assert.False(crowded.BuyTile(Perk.Chisel));
    }

    [Fact]
    public void PowerTilesAddWhatTheirTextsSay()
    {
        int Gain(Perk perk, params (int cell, int value, Glaze glaze)[] dice)
        {
            // Playing the same dice with and without the tile leaves only the tile's own bonus in
            // the difference.
            return Play(Wide(perk), dice).Preview().Total - Play(Wide(), dice).Preview().Total;
        }
        Assert.Equal(2, Gain(Perk.Relief, (0, 1, Glaze.Cobalt), (1, 5, Glaze.Honey), (2, 2, Glaze.Olive)));
        Assert.Equal(4, Gain(Perk.Pigment, (0, 1, Glaze.Olive), (1, 5, Glaze.Olive), (2, 2, Glaze.Olive)));
        Assert.Equal(4, Gain(Perk.Mold, (0, 3, Glaze.Cobalt), (1, 3, Glaze.Honey), (2, 3, Glaze.Olive)));
        Assert.Equal(4, Gain(Perk.Mold, (0, 1, Glaze.Cobalt), (1, 2, Glaze.Honey), (2, 3, Glaze.Olive)));
        Assert.Equal(3, Gain(Perk.Colonnade, (1, 2, Glaze.Cobalt), (4, 2, Glaze.Honey), (7, 2, Glaze.Olive)));
        Assert.Equal(3, Gain(Perk.Colonnade, (0, 5, Glaze.Cobalt), (3, 5, Glaze.Honey)));
        // Colonnade adds 3 to column matches only; the same pair along a row gains nothing.
        Assert.Equal(0, Gain(Perk.Colonnade, (0, 5, Glaze.Cobalt), (1, 5, Glaze.Honey)));
        Assert.Equal(5, Gain(Perk.Acanthus, (0, 6, Glaze.Cobalt), (1, 5, Glaze.Honey), (2, 4, Glaze.Olive)));
        // Acanthus pays on the 6-5-4 run but nothing on three sixes.
        Assert.Equal(0, Gain(Perk.Acanthus, (0, 6, Glaze.Cobalt), (1, 6, Glaze.Honey), (2, 6, Glaze.Olive)));
        Assert.Equal(4, Gain(Perk.Cobalt, (0, 1, Glaze.Cobalt), (4, 2, Glaze.Cobalt), (8, 6, Glaze.Honey)));

        // Mortar: the middle stone pairs along its row and down its column, and counts once.
        Run mortar = Wide(Perk.Mortar), plain = Wide();
        mortar.Board[4] = Stone(4); plain.Board[4] = Stone(4);
        var dice = new[] { (3, 4, Glaze.Clay), (1, 4, Glaze.Clay) };
        // Both boards get the same stone and dice, so the 4-point gap is Mortar's alone.
        Assert.Equal(4, Play(mortar, dice).Preview().Total - Play(plain, dice).Preview().Total);
        // Cincel de acero and Cincel de Midas are checked with the shop and the chisel.
    }
}
