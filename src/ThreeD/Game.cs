/*
 * Enumerations for the three-dimensional edition, which tracks the visible screen separately from
 * the game phase.
 */
namespace MosaicRoll.ThreeD
{
    internal enum Page
    {
        Title,
        Play,
        Pause,
        Help,
        Restart,
        Shop,
        Won,
        Lost
    }

    internal enum Phase
    {
        Play,
        Shop,
        Won,
        Lost
    }

    internal enum Perk
    {
        Relief,
        Pigment,
        Mold,
        Chisel,
        /// <summary>
        /// Perks from Colonnade onward have no counterpart in the flat edition.
        /// </summary>
        Colonnade,
        Acanthus,
        Mortar,
        Midas,
        Cobalt
    }
}
