/*
 * Names byte-sized indices into a position array, such as the grid origin entries.
 */
namespace JunkType
{
    public enum Ground_Pos_ID : byte
    {
        X_min,
        X_max,
        Z_min,
        Z_max,
        Y_min,
        Y_max,
        X_MintoMax,
        Z_MintoMax,
        Y_MintoMax,
        maxval
    }
}
