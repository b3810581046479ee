/*
 * Defines the data types for the 3D game: dice with a bag id, ceramic dice that list their own
 * faces, shop offers for tiles and dice, and a score built from individual line matches. None of
 * these types holds game logic.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MosaicRoll;

namespace MosaicRoll.ThreeD
{
    [DataContract]
    internal sealed class Die
    {
        [DataMember]
        public int Slot, Value;
        [DataMember]
        public int BagId;
        [DataMember]
        public Glaze Glaze;
        [DataMember]
        public bool Stone;

        /// <summary>
        /// A BagId of -1 is the default when no id is given.
        /// </summary>
        public Die(int slot, int value, Glaze glaze, int bagId = -1)
        {
            Slot = slot;
            Value = value;
            Glaze = glaze;
            BagId = bagId;
        }
    }

    [DataContract]
    internal sealed class Ceramic
    {
        [DataMember]
        public Glaze Glaze;

        [DataMember]
        public int[] Faces;

        public Ceramic(Glaze glaze, params int[] faces)
        {
            Glaze = glaze;
            Faces = faces;
        }
    }

    internal sealed class TileOffer
    {
        public readonly string Name, Power;
        public readonly int Price;

        public TileOffer(string name, string power, int price)
        {
            Name = name;
            Power = power;
            Price = price;
        }
    }

    internal sealed class DieOffer
    {
        public readonly string Name;
        public readonly int Price;
        public readonly Ceramic Die;

        public DieOffer(string name, int price, Glaze glaze, params int[] faces)
        {
            Name = name;
            Price = price;
            Die = new Ceramic(glaze, faces);
        }
    }

    internal sealed class Match
    {
        /// <summary>
        /// Column tells whether the match runs down a column or along a row. Axis, First and Last
        /// give where it lies.
        /// </summary>
        public bool Column;
        public int Axis, First, Last;
        public int Line, Pair, Trio, Run, Color, Tile;

        public int Points
        {
            get { return Line + Pair + Trio + Run + Color + Tile; }
        }

        public string Name
        {
            get
            {
                // Only one shape is named, with priority Trío, then Escalera, then Pareja. A
                // matching glaze adds " + color", a glaze alone gives "Monocolor", and a line with
                // neither is called "Línea".
                string shape = Trio > 0 ? "Trío" : Run > 0 ? "Escalera" : Pair > 0 ? "Pareja" : null;
                if (Color > 0)
                    return shape == null ? "Monocolor" : shape + " + color";
                return shape ?? "Línea";
            }
        }
    }

    internal sealed class Score
    {
        public readonly List<Match> Matches = new List<Match>();
        public int Pips, Count, Tiles;
        public int Combos { get { return Matches.Sum(match => match.Points); } }
        /// <summary>
        /// Total adds the points of every match to Pips and Tiles. Count is not included.
        /// </summary>
        public int Total { get { return Pips + Combos + Tiles; } }
    }
}
