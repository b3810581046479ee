/*
 * Tests how WorkshopProfile stores a sound setting and runs in a temporary folder, and how it
 * loads runs back. Saves go to taller-a.json and taller-b.json, and Load returns the newest file
 * that parses and passes IsValid. A run saved by the earlier MosaicRoll.Profile is imported and
 * converted. Each test gets its own folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MosaicRoll.ThreeD.Tests;

public class ProfileTests : IDisposable
{
    /// <summary>
    /// xUnit creates a class instance per test, so the Guid keeps every test's files apart.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "mosaic-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    string PathOf(string name) { return Path.Combine(folder, name); }

    /// <summary>An earlier edition's stage-0 run that reached its goal with 2, 3, 4 on the top row.</summary>
    static MosaicRoll.Run LegacyReward()
    {
        // Sets points and fills the top row, then commits, leaving the old run in its Reward
        // phase.
        MosaicRoll.Run old = MosaicRoll.Run.New(new Random(1));
        old.Points = 45;
        old.Place(0, 0); old.Place(1, 1); old.Place(2, 2); old.Commit(new Random(2));
        return old;
    }

    [Fact]
    public void TheSoundSettingIsRemembered()
    {
        // Every step uses a new instance, so the setting must be read back from the folder; with
        // nothing saved it defaults to on.
        Assert.True(new WorkshopProfile(folder).SoundEnabled());
        new WorkshopProfile(folder).SaveSound(false);
        Assert.False(new WorkshopProfile(folder).SoundEnabled());
        new WorkshopProfile(folder).SaveSound(true);
        Assert.True(new WorkshopProfile(folder).SoundEnabled());
    }

    [Fact]
    public void SavesAlternateAndTheNewestValidOneLoads()
    {
        var profile = new WorkshopProfile(folder);
        // An empty folder loads as null, not as a fresh run.
        Assert.Null(profile.Load(new Random(1)));
        Run run = Run.New(new Random(1));
        run.Place(0, 0);
        // The first save writes taller-a.json and the second writes taller-b.json.
        profile.Save(run);
        Assert.True(File.Exists(PathOf("taller-a.json")));
        run.Place(1, 1); run.Commit(new Random(2));
        profile.Save(run);
        Assert.True(File.Exists(PathOf("taller-b.json")));

        // The second save is newest, so its 5 points, 3 turns and 2 stone dice come back.
        Run loaded = new WorkshopProfile(folder).Load(new Random(3));
        Assert.Equal((5, 3, 2), (loaded.Points, loaded.Turns, loaded.Board.Count(die => die != null && die.Stone)));
        Assert.Equal(run.Hand.Select(die => die.BagId), loaded.Hand.Select(die => die.BagId));

        // A damaged newer file is passed over for the older one, and so is a tampered run.
        File.WriteAllText(PathOf("taller-b.json"), "{\"Revision\":1,\"Ru");
        // The truncated JSON in taller-b.json fails to parse, so the first save loads: 0 points, 1
        // placed die.
        Run older = profile.Load(new Random(3));
        Assert.Equal((0, 1), (older.Points, older.Placed));
        Run tampered = Run.New(new Random(1));
        tampered.Hand[2].BagId = 0;
        // This run fails IsValid, so Load still returns the earlier valid save.
        profile.Save(tampered);
        older = profile.Load(new Random(3));
        Assert.Equal((0, 1), (older.Points, older.Placed));
    }

    [Fact]
    public void TamperedRunsAreInvalid()
    {
        Run twice = Run.New(new Random(1));
        twice.Hand[2].BagId = 0;
        Assert.False(twice.IsValid());
        Run carved = Run.New(new Random(1));
        carved.Bag[0] = new Ceramic(MosaicRoll.Glaze.Cobalt, 1, 1, 3, 4, 5, 6);
        Assert.False(carved.IsValid());
    }

    [Fact]
    public void DamagedSavesDoNotBringBackAnEarlierEditionsRun()
    {
        new MosaicRoll.Profile(folder).Save(MosaicRoll.Run.New(new Random(1)));
        File.WriteAllText(PathOf("taller-a.json"), "not json");
        // Once taller-a.json is damaged, Load returns null rather than falling back to the earlier
        // edition's save.
        Assert.Null(new WorkshopProfile(folder).Load(new Random(1)));
    }

    [Fact]
    public void AnEarlierEditionsRunIsImported()
    {
        MosaicRoll.Run old = LegacyReward();
        old.Advance(MosaicRoll.Perk.Relief, new Random(3));
        old.Place(0, 0); old.Place(1, 4); old.Commit(new Random(4));
        new MosaicRoll.Profile(folder).Save(old);

        // The import keeps points, perks, board values and hand values and glazes.
        Run run = new WorkshopProfile(folder).Load(new Random(5));
        Assert.True(run.IsValid());
        Assert.Equal((1, 3, Phase.Play, 70, 3), (run.Stage, run.Rows, run.Phase, run.Goal, run.Turns));
        Assert.Equal(old.Points, run.Points);
        Assert.Equal(new[] { Perk.Relief }, run.Perks);
        Assert.Equal(old.Board.Select(die => die?.Value), run.Board.Select(die => die?.Value));
        Assert.Equal(old.Hand.Select(die => die.Value), run.Hand.Select(die => die.Value));
        Assert.Equal(old.Hand.Select(die => die.Glaze), run.Hand.Select(die => die.Glaze));
    }

    [Fact]
    public void AnEarlierEditionsRewardOpensTheShop()
    {
        MosaicRoll.Run old = LegacyReward();
        Assert.Equal(MosaicRoll.Phase.Reward, old.Phase);
        new MosaicRoll.Profile(folder).Save(old);

        // An imported Reward-phase run opens in the Shop with 10 gold, and its first tile can be
        // bought.
        Run run = new WorkshopProfile(folder).Load(new Random(5));
        Assert.True(run.IsValid());
        Assert.Equal((Phase.Shop, 10, 50, 67), (run.Phase, run.Gold, run.Goal, run.Points));
        Assert.True(run.CanBuyTile(run.TileStock[0]));
    }
}
