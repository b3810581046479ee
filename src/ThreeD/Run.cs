/*
 * Holds one play-through of the dice-mosaic game and saves it to disk. Run is the single mutable
 * state object: New or Advance calls StartStage, then the UI calls Place, Remove and Chip during a
 * turn, Preview to show the score, and Commit to bank it. Commit either draws a new hand, ends the
 * game, or opens the shop, where BuyTile and BuyDie spend Gold until Advance starts the next
 * stage. WorkshopProfile serializes Run as JSON into two alternating files and picks the newest
 * one that passes IsValid. When neither slot file exists, it converts an older save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace MosaicRoll.ThreeD
{
    [DataContract]
    internal sealed class Run
    {
        /// <summary>
        /// Columns is fixed at 3, and Rows varies by stage, so the board is a row-major array where
        /// cell = row * Columns + column.
        /// </summary>
        public const int Columns = 3, HandSize = 4, MaxTiles = 3; public const int LinePoints = 3, PairPoints = 6, TrioPoints = 12, RunPoints = 10, ColorPoints = 8;
        public static readonly string[] StageNames = { "Patio de cal", "Claustro azul", "El mirador" };
        public static readonly int[] Goals = { 46, 70, 84 };
        public static readonly string[] GlazeNames = { "Cobalto", "Miel", "Oliva", "Terracota" };
        public static readonly TileOffer[] Tiles = { new TileOffer("Relieve", "+2 puntos por línea llena.", 4), new TileOffer("Esmalte vivo", "+4 puntos por línea monocolor.", 4), new TileOffer("Molde fino", "+4 puntos por trío o escalera.", 5), new TileOffer("Cincel de acero", "+1 carga de cincel por mosaico.", 4), new TileOffer("Columnata", "+3 por pareja, trío o escalera en columna.", 5), new TileOffer("Acanto", "+5 puntos por escalera.", 5), new TileOffer("Mortero de oro", "Las piedras de combos numéricos suman su valor una vez por turno.", 6), new TileOffer("Cincel de Midas", "+2 de oro cada vez que cincelas.", 4), new TileOffer("Resonancia cobalto", "+2 por cada dado nuevo de cobalto.", 5) };
        public static readonly DieOffer[] Dice = { new DieOffer("Cobalto tallado", 4, Glaze.Cobalt, 1, 2, 4, 4, 5, 6), new DieOffer("Miel de escalera", 3, Glaze.Honey, 2, 3, 3, 4, 5, 6), new DieOffer("Oliva de remate", 5, Glaze.Olive, 1, 3, 4, 5, 6, 6), new DieOffer("Terracota gemela", 4, Glaze.Clay, 2, 2, 3, 4, 5, 6), new DieOffer("Cobalto alto", 5, Glaze.Cobalt, 2, 3, 4, 5, 5, 6) };
        [DataMember] public int Stage, Rows, Points, Turns, Chisels, Gold, LastScore, LegacyGoal;
        /// <summary>
        /// LegacyGoal is nonzero only for a run converted by FromLegacy, and StartStage resets it
        /// to 0, so the carried-over goal lasts just for the imported stage.
        /// </summary>
        public int Goal { get { return LegacyGoal > 0 ? LegacyGoal : Goals[Stage]; } }
        [DataMember] public Phase Phase;
        [DataMember] public Die[] Board, Hand;
        [DataMember] public List<Ceramic> Bag;
        [DataMember] public List<Perk> Perks;
        [DataMember] public List<int> Results;
        [DataMember] public Perk[] TileStock;
        [DataMember] public int[] DiceStock;
        [DataMember] public bool[] PurchasedDice;
        /// <summary>
        /// Counts the dice placed this turn, because committed dice stay on the board as stones.
        /// </summary>
        public int Placed { get { return Board.Count(die => die != null && !die.Stone); } }
        public bool Full { get { return Board.All(die => die != null); } }
        public static Run New(Random random)
        {
            // The starting bag holds 12 standard dice, and i % 4 cycles the glazes so each glaze
            // gets three.
            Run run = new Run { Bag = Enumerable.Range(0, 12).Select(i => Standard((Glaze)(i % 4))).ToList(), Perks = new List<Perk>(), Results = new List<int>() };
            run.StartStage(random); return run;
        }
        static Ceramic Standard(Glaze glaze) { return new Ceramic(glaze, 1, 2, 3, 4, 5, 6); }
        void StartStage(Random random)
        {
            // Stage 0 uses a 2-row board (6 cells) and later stages use 3 rows (9 cells), so a
            // trio or run can only form in a column from stage 1 onward.
            Phase = Phase.Play; Rows = Stage == 0 ? 2 : 3; Points = LastScore = LegacyGoal = 0; Turns = 4; Chisels = Perks.Contains(Perk.Chisel) ? 3 : 2;
            Board = new Die[Columns * Rows];
            // The stage-0 hand is fixed and points at bag ids 0, 1, 4 and 2. IsValid requires each
            // die's glaze to equal its bag entry's glaze and its value to be one of that entry's
            // faces.
            Hand = Stage == 0 ? new[] { new Die(0, 2, Glaze.Cobalt, 0), new Die(1, 3, Glaze.Honey, 1), new Die(2, 4, Glaze.Cobalt, 4), new Die(3, 5, Glaze.Olive, 2) } : Draw(random);
            TileStock = null; DiceStock = null; PurchasedDice = null;
        }
        Die[] Draw(Random random)
        {
            // Bag dice already on the board, including stones from earlier turns, are excluded so
            // no bag die appears twice.
            var occupied = new HashSet<int>(Board.Where(die => die != null).Select(die => die.BagId));
            var free = Enumerable.Range(0, Bag.Count).Where(id => !occupied.Contains(id)).ToList();
            Die[] next = new Die[HandSize];
            // Dice are drawn without replacement. If fewer free bag dice remain than HandSize, the
            // remaining slots stay null.
            for (int slot = 0; slot < HandSize && free.Count > 0; slot++)
            {
                int index = random.Next(free.Count), id = free[index]; free.RemoveAt(index);
                // Each die records its hand slot, which Remove uses to send it back to the same
                // place.
                Ceramic source = Bag[id]; next[slot] = new Die(slot, source.Faces[random.Next(source.Faces.Length)], source.Glaze, id);
            }
            return next;
        }
        public bool CanPlace(int slot, int cell) { return Phase == Phase.Play && slot >= 0 && slot < Hand.Length && cell >= 0 && cell < Board.Length && Hand[slot] != null && Board[cell] == null; }
        public bool Place(int slot, int cell) { if (!CanPlace(slot, cell)) return false; Board[cell] = Hand[slot]; Hand[slot] = null; return true; }
        /// <summary>
        /// Only dice placed this turn (non-stones) can be taken back. Their hand slot is empty
        /// because Place cleared it.
        /// </summary>
        public bool Remove(int cell) { Die die = Board[cell]; if (Phase != Phase.Play || die == null || die.Stone) return false; Hand[die.Slot] = die; Board[cell] = null; return true; }
        /// <summary>
        /// Chiselling is the only way to clear a stone. It spends one charge and, with the Midas
        /// perk, adds 2 gold.
        /// </summary>
        public bool Chip(int cell) { Die die = Board[cell]; if (Phase != Phase.Play || Chisels == 0 || die == null || !die.Stone) return false; Board[cell] = null; Chisels--; if (Perks.Contains(Perk.Midas)) Gold += 2; return true; }
        public Score Preview()
        {
            Score score = new Score();
            // Pips and Count cover only this turn's dice, and the cobalt perk adds 2 per new
            // cobalt die.
            foreach (Die die in Board) if (die != null && !die.Stone) { score.Pips += die.Value; score.Count++; if (die.Glaze == Glaze.Cobalt && Perks.Contains(Perk.Cobalt)) score.Tiles += 2; }
            // An empty turn scores nothing, and Commit treats Count == 0 as "nothing to commit".
            if (score.Count == 0) return score;
            // Collects the cells of stones that took part in a pair, trio or run across all rows
            // and columns. Being a set, a stone counted in both a row and a column is still added
            // once for the Mortar bonus.
            var changed = new HashSet<int>();
            // Rows are walked with step 1 from r * Columns, and columns with step Columns from c.
            // For example, column 1 on a 3-row board reads cells 1, 4, 7.
            for (int r = 0; r < Rows; r++) Evaluate(score, changed, false, r, r * Columns, 1, Columns);
            for (int c = 0; c < Columns; c++) Evaluate(score, changed, true, c, c, Columns, Rows);
            if (Perks.Contains(Perk.Mortar)) score.Tiles += changed.Sum(cell => Board[cell].Value);
            return score;
        }
        void Evaluate(Score score, HashSet<int> stones, bool column, int axis, int start, int step, int length)
        {
            // First starts past the end and Last before the start, so Mark can narrow them to the
            // span of the scoring dice.
            Match match = new Match { Column = column, Axis = axis, First = length, Last = -1 };
            Die[] dice = Enumerable.Range(0, length).Select(i => Board[start + i * step]).ToArray();
            bool full = dice.All(die => die != null), any = dice.Any(die => die != null && !die.Stone);
            // A line holding only stones or empty cells is skipped, so old stones never score
            // again on their own.
            if (!any) return;
            if (full)
            {
                match.Line = LinePoints + (Perks.Contains(Perk.Relief) ? 2 : 0); Mark(match, 0, length - 1);
                // A colour bonus needs every die in the line to be a new die of one glaze, so any
                // stone in the line blocks it.
                if (dice.All(die => !die.Stone && die.Glaze == dice[0].Glaze)) match.Color = ColorPoints + (Perks.Contains(Perk.Pigment) ? 4 : 0);
                // Trios and runs need three dice, so on a 2-row board columns can score only the
                // line and pairs.
                if (length == Columns)
                {
                    // For values 3,4,5 both differences are 1, and for 5,4,3 both are -1, so
                    // either order is a run. For 2,2,2 both are 0, giving a trio. The two cases
                    // cannot both hold.
                    int first = dice[1].Value - dice[0].Value, second = dice[2].Value - dice[1].Value;
                    if (first == 0 && second == 0) match.Trio = TrioPoints + (Perks.Contains(Perk.Mold) ? 4 : 0);
                    if (first == second && Math.Abs(first) == 1) match.Run = RunPoints + (Perks.Contains(Perk.Mold) ? 4 : 0) + (Perks.Contains(Perk.Acanthus) ? 5 : 0);
                }
            }
            // A trio or run replaces pair scoring for that line and marks every stone in it for
            // Mortar.
            if (match.Trio > 0 || match.Run > 0) AddStones(stones, dice, start, step, 0, length - 1);
            else for (int i = 0; i < length - 1; i++)
            {
                Die left = dice[i], right = dice[i + 1];
                // Adjacent equal values score a pair when at least one die is new. For example,
                // 4,4,4 in a 2-row column gives one pair, and a row of 4,4,5 gives one pair for
                // cells 0 and 1.
                if (left != null && right != null && left.Value == right.Value && (!left.Stone || !right.Stone)) { match.Pair += PairPoints; Mark(match, i, i + 1); AddStones(stones, dice, start, step, i, i + 1); }
            }
            // The Colonnade bonus is a flat 3 per column that has any numeric combo, however many
            // pairs it holds.
            if (column && Perks.Contains(Perk.Colonnade) && match.Pair + match.Trio + match.Run > 0) match.Tile = 3;
            // Only matches whose Points come out positive are kept for display and scoring.
            if (match.Points > 0) score.Matches.Add(match);
        }
        static void Mark(Match match, int first, int last) { match.First = Math.Min(match.First, first); match.Last = Math.Max(match.Last, last); }
        static void AddStones(HashSet<int> stones, Die[] dice, int start, int step, int first, int last)
        {
            for (int i = first; i <= last; i++) if (dice[i].Stone) stones.Add(start + i * step);
        }
        public Score Commit(Random random)
        {
            if (Phase != Phase.Play) return null;
            Score score = Preview(); if (score.Count == 0) return null;
            Turns--; LastScore = score.Total; Points += score.Total;
            // Every die on the board becomes a stone, which is why Draw and later scoring treat
            // them as fixed.
            foreach (Die die in Board) if (die != null) die.Stone = true;
            // Reaching the goal is checked before the loss test, so clearing the goal on the last
            // turn still wins the stage.
            if (Points >= Goal)
            {
                Results.Add(Points);
                if (Stage == Goals.Length - 1) Phase = Phase.Won; else OpenShop();
            }
            else if (Turns == 0 || (Full && Chisels == 0)) Phase = Phase.Lost;
            // Outside Play the hand becomes an empty array of HandSize, because IsValid needs that
            // length.
            Hand = Phase == Phase.Play ? Draw(random) : new Die[HandSize];
            return score;
        }
        void OpenShop()
        {
            // Unused turns pay out. Clearing stage 0 with 1 turn left gives 7 + 0 + 1 = 8 gold.
            Phase = Phase.Shop; Gold += 7 + Stage + Turns;
            Perk[] candidates = { Perk.Chisel, Perk.Midas, Perk.Mortar, Perk.Colonnade, Perk.Acanthus, Perk.Cobalt };
            // After stage 0 the candidate list is rotated so Colonnade, Acanthus and Cobalt are
            // offered first. Owned perks are filtered out before taking up to MaxTiles.
            TileStock = (Stage == 0 ? candidates : candidates.Skip(3).Concat(candidates.Take(3))).Where(perk => !Perks.Contains(perk)).Take(MaxTiles).ToArray();
            // The entries are indices into Dice, and PurchasedDice tracks each offer so it can be
            // bought once.
            DiceStock = Stage == 0 ? new[] { 0, 1, 2 } : new[] { 3, 4, 1 };
            PurchasedDice = new bool[DiceStock.Length];
        }
        /// <summary>
        /// A run can hold at most MaxTiles perks. The price comes from Tiles at the perk's numeric
        /// value.
        /// </summary>
        public bool CanBuyTile(Perk perk) { return Phase == Phase.Shop && TileStock.Contains(perk) && !Perks.Contains(perk) && Perks.Count < MaxTiles && Gold >= Tiles[(int)perk].Price; }
        public bool BuyTile(Perk perk) { if (!CanBuyTile(perk)) return false; Gold -= Tiles[(int)perk].Price; Perks.Add(perk); return true; }
        public bool CanBuyDie(int slot) { return Phase == Phase.Shop && slot >= 0 && slot < DiceStock.Length && !PurchasedDice[slot] && Gold >= Dice[DiceStock[slot]].Price; }
        public bool BuyDie(int slot)
        {
            if (!CanBuyDie(slot)) return false;
            DieOffer offer = Dice[DiceStock[slot]]; Gold -= offer.Price;
            // The faces are cloned so the new bag die does not share its array with the static
            // offer.
            Bag.Add(new Ceramic(offer.Die.Glaze, (int[])offer.Die.Faces.Clone())); PurchasedDice[slot] = true; return true;
        }
        public void Advance(Random random) { if (Phase != Phase.Shop) return; Stage++; StartStage(random); }
        public static Run FromLegacy(MosaicRoll.Run previous, Random random)
        {
            // New builds a fresh stage-0 bag, and the old fields are then copied over it. Rows is
            // rebuilt from the old board length, and Gold is not copied.
            Run run = New(random); run.Stage = previous.Stage; run.Rows = previous.Board.Length / Columns; run.Points = previous.Points; run.Turns = previous.Turns; run.Chisels = previous.Chisels; run.LastScore = previous.LastScore; run.LegacyGoal = previous.Goal; run.Phase = (Phase)previous.Phase;
            run.Perks = previous.Perks.Select(perk => (Perk)perk).ToList(); run.Results = new List<int>(previous.Results);
            List<int> free = Enumerable.Range(0, run.Bag.Count).ToList();
            // Each old die claims a bag id. It takes the first free bag die of the same glaze,
            // otherwise the first free one of any glaze, otherwise a newly appended die. The
            // claimed entry is replaced by a standard die of that glaze so IsValid's glaze and
            // face checks pass.
            Func<MosaicRoll.Die, Die> convert = die =>
            {
                if (die == null) return null;
                int index = free.FindIndex(candidate => run.Bag[candidate].Glaze == die.Glaze);
                if (index < 0 && free.Count > 0) index = 0;
                int id = index < 0 ? run.Bag.Count : free[index];
                if (index < 0) run.Bag.Add(Standard(die.Glaze)); else { run.Bag[id] = Standard(die.Glaze); free.RemoveAt(index); }
                return new Die(die.Slot, die.Value, die.Glaze, id) { Stone = die.Stone };
            };
            // Board dice are converted before hand dice, so they claim bag ids first.
            run.Board = previous.Board.Select(convert).ToArray(); run.Hand = previous.Hand.Select(convert).ToArray();
            // Reopening the shop rebuilds the stock and sets Gold to 7 + Stage + Turns, since Gold
            // started at 0.
            if (run.Phase == Phase.Shop) run.OpenShop();
            return run;
        }
        public bool IsValid()
        {
            if (Stage < 0 || Stage >= Goals.Length || Rows < 2 || Rows > 3 || Points < 0 || Turns < 0 || Turns > 4 || Chisels < 0 || Chisels > 3 || Gold < 0 || Board == null || Board.Length != Rows * Columns || Hand == null || Hand.Length != HandSize || Bag == null || Bag.Count < 12 || Perks == null || Results == null || !Enum.IsDefined(typeof(Phase), Phase)) return false;
            if (Perks.Count > MaxTiles || Perks.Distinct().Count() != Perks.Count || Perks.Any(perk => !Enum.IsDefined(typeof(Perk), perk))) return false;
            // Results gains one entry per cleared stage, so in Shop or Won it already includes the
            // current stage.
            int expectedResults = Phase == Phase.Shop || Phase == Phase.Won ? Stage + 1 : Stage;
            if (Results.Count != expectedResults || (Phase == Phase.Shop && Stage == Goals.Length - 1)) return false;
            if (Phase == Phase.Shop && (TileStock == null || TileStock.Any(perk => !Enum.IsDefined(typeof(Perk), perk)) || DiceStock == null || DiceStock.Any(id => id < 0 || id >= Dice.Length) || PurchasedDice == null || PurchasedDice.Length != DiceStock.Length)) return false;
            if (Bag.Any(die => die == null || !Enum.IsDefined(typeof(Glaze), die.Glaze) || die.Faces == null || die.Faces.Length != 6 || die.Faces.Any(value => value < 1 || value > 6))) return false;
            var dice = Board.Concat(Hand).Where(die => die != null).ToArray();
            // Bag ids must be unique across the board and hand, matching Draw, which never hands
            // out a die already on the board.
            if (dice.Any(die => die.BagId < 0 || die.BagId >= Bag.Count || die.Glaze != Bag[die.BagId].Glaze || die.Slot < 0 || die.Slot >= HandSize || !Bag[die.BagId].Faces.Contains(die.Value)) ||
                dice.Select(die => die.BagId).Distinct().Count() != dice.Length) return false;
            // Commit turns every die into a stone before leaving Play, so an unscored die outside
            // Play means an inconsistent save.
            if (Phase != Phase.Play && dice.Any(die => !die.Stone)) return false;
            for (int slot = 0; slot < HandSize; slot++) if (Hand[slot] != null && (Hand[slot].Stone || Hand[slot].Slot != slot)) return false;
            // Among new dice, each hand slot may be used once, so Remove always has a unique slot
            // to return a die to.
            return dice.Where(die => !die.Stone).GroupBy(die => die.Slot).All(group => group.Count() == 1);
        }
    }

    /// <summary>
    /// Sound settings and the pre-conversion save are delegated to Profile, and only runs are
    /// stored in the new slot files.
    /// </summary>
    internal sealed class WorkshopProfile
    {
        readonly string directory;
        readonly Profile previous;
        readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Record));
        [DataContract]
        sealed class Record { [DataMember] public long Revision; [DataMember] public Run Run; }
        public WorkshopProfile(string directory) { this.directory = directory; previous = new Profile(directory); }
        public bool SoundEnabled() { return previous.SoundEnabled(); }
        public void SaveSound(bool enabled) { previous.SaveSound(enabled); }
        public Run Load(Random random)
        {
            Record latest = Latest();
            if (latest != null) return latest.Run;
            // If a slot file exists but neither is valid, the method returns null instead of
            // importing the old save, so a damaged new save never brings back older progress.
            if (File.Exists(FileName(0)) || File.Exists(FileName(1))) return null;
            MosaicRoll.Run old = previous.Load();
            return old == null ? null : Run.FromLegacy(old, random);
        }
        public void Save(Run run)
        {
            try
            {
                Directory.CreateDirectory(directory);
                Record latest = Latest();
                // The revision follows the newest valid record. If none is valid it starts at 0,
                // which writes slot a.
                long revision = latest == null ? 0 : latest.Revision + 1;
                using (MemoryStream stream = new MemoryStream())
                {
                    // The record is serialized fully into memory first, so a serialization failure
                    // never truncates a slot file.
                    serializer.WriteObject(stream, new Record { Run = run, Revision = revision });
                    // Durability before publishing: the rotating slot is valid or ignored.
                    using (FileStream file = new FileStream(FileName(revision), FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.WriteTo(file);
                        // Writing by revision parity overwrites the older slot, so the other file
                        // still holds the previous revision if this write fails.
                        file.Flush(true);
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        string FileName(long slot) { return Path.Combine(directory, slot % 2 == 0 ? "taller-a.json" : "taller-b.json"); }
        Record Latest()
        {
            Record one = Read(0), two = Read(1);
            // The higher revision wins when both slots are valid. Otherwise the one valid record
            // is used, or null if neither is.
            return one == null || (two != null && two.Revision > one.Revision) ? two : one;
        }
        Record Read(int slot)
        {
            // A record is accepted only if its revision parity matches the slot it was read from
            // and its run passes IsValid. Otherwise the slot is treated as absent.
            try { using (FileStream stream = File.OpenRead(FileName(slot))) { Record record = serializer.ReadObject(stream) as Record; return record != null && record.Revision >= 0 && record.Revision % 2 == slot && record.Run != null && record.Run.IsValid() ? record : null; } }
            catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } catch (SerializationException) { return null; }
        }
    }
}
