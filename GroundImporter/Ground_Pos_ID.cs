/*
 * Indexes into the P_pos bounds array: per-axis minima, maxima and spans; maxval is its length.
 */
namespace GroundImporter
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
