/*
 * Enumerations for the flat edition's game phase, tile glaze colour and bonus perk.
 */
namespace MosaicRoll
{
    internal enum Phase
    {
        Play,
        Reward,
        Won,
        Lost
    }

    internal enum Glaze
    {
        Cobalt,
        Honey,
        Olive,
        Clay
    }

    internal enum Perk
    {
        Relief,
        Pigment,
        Mold,
        Chisel
    }
}
