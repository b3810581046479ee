/*
 * Holds the rules and save logic for one run of the puzzle. A Run deals a four-die hand and lets
 * up to three dice be placed on the 3×3 board. Preview scores the board, and Commit banks that
 * score, clears the lines that scored, turns the leftover dice into stones and deals a new hand.
 * Clearing a stage moves the run to Reward, where Advance takes a perk and starts the next stage.
 * Profile writes the Run to disk through DataContract JSON and reads it back only if IsValid
 * accepts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace MosaicRoll
{
    /// <summary>
    /// Slot is the hand index the die was dealt into. Remove uses it to send the die back to that
    /// exact slot. Stone marks a die left over from an earlier turn.
    /// </summary>
    [DataContract] internal sealed class Die
    {
        [DataMember] public int Slot, Value;
        [DataMember] public Glaze Glaze;
        [DataMember] public bool Stone;
        public Die(int slot, int value, Glaze glaze) { Slot = slot; Value = value; Glaze = glaze; }
    }

    internal sealed class Score
    {
        /// <summary>
        /// Count is the number of non-stone dice and is left out of Total. Commit uses it only to
        /// check how many dice were placed.
        /// </summary>
        public int Pips, Line, Trio, Run, Color, Count;
        public int Total { get { return Pips + Line + Trio + Run + Color; } }
        /// <summary>
        /// Indexed by board cell. A cell is true when it lies in at least one full line that
        /// scored.
        /// </summary>
        public readonly bool[] Cleared = new bool[9];
    }

    [DataContract] internal sealed class Run
    {
        public const int PlacementLimit = 3;
        public static readonly string[] StageNames = { "Patio de cal", "Claustro azul", "El mirador" };
        public static readonly int[] Goals = { 50, 70, 84 };
        public static readonly string[] GlazeNames = { "Cobalto", "Miel", "Oliva", "Terracota" };
        public static readonly string[] PerkNames = { "Relieve", "Esmalte vivo", "Molde fino", "Cincel de acero" };
        public static readonly string[] PerkDescriptions = { "+2 por línea llena", "+4 por monocolor", "+4 por trío o escalera", "+1 cincel por mosaico" };
        /// <summary>
        /// The three rows, then the three columns. Diagonals never score.
        /// </summary>
        private static readonly int[,] Lines = { { 0, 1, 2 }, { 3, 4, 5 }, { 6, 7, 8 }, { 0, 3, 6 }, { 1, 4, 7 }, { 2, 5, 8 } };
        [DataMember] public int Stage, Points, Turns, Chisels, LastScore;
        [DataMember] public Phase Phase;
        [DataMember] public Die[] Board, Hand;
        [DataMember] public List<Perk> Perks;
        [DataMember] public List<int> Results;
        public int Goal { get { return Goals[Stage]; } }
        /// <summary>
        /// Counts only dice placed this turn. Stones left from earlier turns do not count toward
        /// PlacementLimit.
        /// </summary>
        public int Placed { get { return Board.Count(die => die != null && !die.Stone); } }

        public static Run New(Random random)
        {
            Run run = new Run { Perks = new List<Perk>(), Results = new List<int>() };
            run.StartStage(random);
            return run;
        }

        private void StartStage(Random random)
        {
            Phase = Phase.Play; Points = LastScore = 0; Turns = 4;
            // Perks must already be non-null here, which is why New builds the lists before
            // calling this.
            Chisels = Perks.Contains(Perk.Chisel) ? 2 : 1;
            Board = new Die[9];
            // Stage 0 always starts with the same hand. Later stages draw random values from 1 to
            // 6 and one of the four glazes.
            Hand = Stage == 0
                ? new[] { new Die(0, 2, Glaze.Cobalt), new Die(1, 3, Glaze.Honey), new Die(2, 4, Glaze.Cobalt), new Die(3, 5, Glaze.Olive) }
                : Draw(random);
        }

        private static Die[] Draw(Random random)
        {
            Die[] hand = new Die[4];
            for (int slot = 0; slot < hand.Length; slot++)
                hand[slot] = new Die(slot, random.Next(1, 7), (Glaze)random.Next(4));
            return hand;
        }

        public bool CanPlace(int slot, int cell)
        {
            // Bounds are checked before indexing, so out-of-range input returns false instead of
            // throwing.
            return Phase == Phase.Play && slot >= 0 && slot < Hand.Length && cell >= 0 && cell < Board.Length && Hand[slot] != null && Board[cell] == null && Placed < PlacementLimit;
        }

        public bool Place(int slot, int cell)
        {
            if (!CanPlace(slot, cell)) return false;
            Board[cell] = Hand[slot]; Hand[slot] = null; return true;
        }

        public bool Remove(int cell)
        {
            Die die = Board[cell];
            // Stones cannot be taken back. Only dice placed this turn return to the hand.
            if (Phase != Phase.Play || die == null || die.Stone) return false;
            Hand[die.Slot] = die; Board[cell] = null; return true;
        }

        public bool Chip(int cell)
        {
            // Chisels are the only way to delete a stone. The count resets at each stage start.
            if (Phase != Phase.Play || Chisels == 0 || Board[cell] == null || !Board[cell].Stone) return false;
            Board[cell] = null; Chisels--; return true;
        }

        public Score Preview()
        {
            Score score = new Score();
            foreach (Die die in Board)
                if (die != null && !die.Stone) { score.Pips += die.Value; score.Count++; }
            for (int line = 0; line < Lines.GetLength(0); line++)
            {
                Die a = Board[Lines[line, 0]], b = Board[Lines[line, 1]], c = Board[Lines[line, 2]];
                // A line scores only when all three cells are filled and at least one die in it is
                // not a stone.
                if (a == null || b == null || c == null || (a.Stone && b.Stone && c.Stone)) continue;
                for (int i = 0; i < 3; i++) score.Cleared[Lines[line, i]] = true;
                // A cell can sit in both a row and a column, so one die may count toward two
                // lines.
                score.Line += Perks.Contains(Perk.Relief) ? 5 : 3;
                int bonus = Perks.Contains(Perk.Mold) ? 4 : 0;
                // The three dice must show the same value. Example: three 5s give 12 points, or 16
                // with Mold.
                if (a.Value == b.Value && b.Value == c.Value) score.Trio += 12 + bonus;
                // The value steps must be equal and exactly 1 in size. Rising 2,3,4 and falling
                // 5,4,3 both pass, while 2,4,6 fails because its step is 2.
                if (b.Value - a.Value == c.Value - b.Value && Math.Abs(b.Value - a.Value) == 1) score.Run += 10 + bonus;
                if (a.Glaze == b.Glaze && b.Glaze == c.Glaze) score.Color += Perks.Contains(Perk.Pigment) ? 12 : 8;
            }
            return score;
        }

        public Score Commit(Random random)
        {
            Score score = Preview();
            // Returns null and changes nothing if nothing was placed. Example: the stage 0 hand
            // 2,3,4 placed across the top row scores 9 pips, 3 for the line and 10 for the run,
            // for 22 in total.
            if (Phase != Phase.Play || score.Count == 0 || score.Count > PlacementLimit) return null;
            Turns--; LastScore = score.Total; Points += LastScore;
            // The total reached is recorded once per cleared stage. Clearing the last goal wins
            // the run instead of offering a reward.
            if (Points >= Goal) { Results.Add(Points); Phase = Stage == Goals.Length - 1 ? Phase.Won : Phase.Reward; }
            else if (Turns == 0) Phase = Phase.Lost;
            // Cleared cells are emptied before the stone check, so dice in scoring lines disappear
            // while every other die hardens into a stone.
            for (int i = 0; i < Board.Length; i++)
            {
                if (score.Cleared[i]) Board[i] = null;
                if (Board[i] != null) Board[i].Stone = true;
            }
            // Once the stage ends, the hand is four empty slots, which IsValid requires outside
            // Play.
            Hand = Phase == Phase.Play ? Draw(random) : new Die[4];
            return score;
        }

        public void Advance(Perk perk, Random random)
        {
            // Calls outside Reward, or with a perk already owned, are ignored. This keeps Perks
            // distinct and its count equal to Stage.
            if (Phase != Phase.Reward || Perks.Contains(perk)) return;
            Perks.Add(perk); Stage++; StartStage(random);
        }

        public bool IsValid()
        {
            if (Stage < 0 || Stage >= Goals.Length || Points < 0 || Turns < 0 || Turns > 4 || Chisels < 0 || Chisels > 2 || Board == null || Board.Length != 9 || Hand == null || Hand.Length != 4 || Perks == null || Results == null || !Enum.IsDefined(typeof(Phase), Phase)) return false;
            if (Perks.Count != Stage || Perks.Distinct().Count() != Perks.Count || Perks.Any(perk => !Enum.IsDefined(typeof(Perk), perk)) || Placed > PlacementLimit) return false;
            // In Reward and Won the current stage has already been added to Results. In Play and
            // Lost it has not.
            int cleared = Phase == Phase.Reward || (Phase == Phase.Won) ? Stage + 1 : Stage;
            if (Results.Count != cleared || Phase == Phase.Reward && Stage == Goals.Length - 1) return false;
            if (Board.Concat(Hand).Any(die => die != null && (die.Value < 1 || die.Value > 6 || die.Slot < 0 || die.Slot > 3 || !Enum.IsDefined(typeof(Glaze), die.Glaze)))) return false;
            for (int slot = 0; slot < Hand.Length; slot++)
            {
                Die die = Hand[slot]; int count = Board.Count(tile => tile != null && !tile.Stone && tile.Slot == slot);
                if (die != null && (die.Slot != slot || die.Stone)) return false;
                // During play, each hand slot's die is either still in the hand or on the board as
                // exactly one non-stone die carrying that slot.
                if (Phase == Phase.Play && count + (die == null ? 0 : 1) != 1) return false;
                if (Phase != Phase.Play && (count != 0 || die != null)) return false;
            }
            return true;
        }
    }

    // Two alternating files make a torn write unable to destroy the only save.
    internal sealed class Profile
    {
        private readonly string directory;
        private readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SaveRecord));
        public Profile(string directory) { this.directory = directory; }

        public Run Load()
        {
            SaveRecord record = Latest();
            return record == null ? null : record.Run;
        }

        private SaveRecord Latest()
        {
            // Slot 0 is the file for even revisions, and slot 1 is the file for odd ones.
            SaveRecord best = Read(0), other = Read(1);
            // The higher revision wins. On a tie, or if only one file is usable, file a or the
            // only valid record is used.
            return other != null && (best == null || best.Revision < other.Revision) ? other : best;
        }

        private string FileName(long revision)
        {
            // Even revisions go to file a, and odd revisions go to file b.
            return Path.Combine(directory, revision % 2 == 0 ? "partida-a.json" : "partida-b.json");
        }

        private SaveRecord Read(int slot)
        {
            try
            {
                using (FileStream stream = File.OpenRead(FileName(slot)))
                {
                    SaveRecord record = serializer.ReadObject(stream) as SaveRecord;
                    // A record is rejected unless its revision parity matches the file it came
                    // from and its Run passes IsValid. A rejected file acts as missing.
                    return record != null && record.Revision >= 0 && record.Revision % 2 == slot && record.Run != null && record.Run.IsValid() ? record : null;
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (SerializationException) { return null; }
        }

        public void Save(Run run)
        {
            try
            {
                Directory.CreateDirectory(directory);
                SaveRecord latest = Latest();
                // The next revision has the opposite parity from the latest valid save. The write
                // therefore always targets the other file, and the latest save stays intact.
                long revision = latest == null ? 0 : latest.Revision + 1;
                using (MemoryStream prepared = new MemoryStream())
                {
                    // The record is serialized fully in memory first, so the file is opened and
                    // truncated only once the bytes exist.
                    serializer.WriteObject(prepared, new SaveRecord { Revision = revision, Run = run });
                    using (FileStream file = new FileStream(FileName(revision), FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        prepared.WriteTo(file);
                        // Passing true asks the OS to flush its buffers to disk, not just the
                        // stream's own buffer.
                        file.Flush(true);
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public bool SoundEnabled()
        {
            // A missing file or any content other than "off" means sound is on.
            try { return File.ReadAllText(Path.Combine(directory, "sonido.txt")) != "off"; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        public void SaveSound(bool enabled)
        {
            try { Directory.CreateDirectory(directory); File.WriteAllText(Path.Combine(directory, "sonido.txt"), enabled ? "on" : "off"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        [DataContract] private sealed class SaveRecord
        {
            [DataMember] public long Revision;
            [DataMember] public Run Run;
        }
    }
}
