/*
 * Holds the baked height grid together with the bounds and scale factors needed to look it up, and
 * answers height queries at run time. Both GetLandHeight overloads turn a world X/Z into a
 * fractional grid coordinate and blend the four surrounding samples bilinearly; the second also
 * returns that coordinate.
 */
using System;
using Microsoft.Xna.Framework;


namespace GroundImporter
{
    public struct HeightMapSetter
    {
        /// <summary>
        /// Cells per model unit along X [0] and Z [1], set in process2 as DivideCount divided by
        /// the span.
        /// </summary>
        public float[] SetedFact;
        /// <summary>
        /// Length of the vector formed by the two SetedFact entries.
        /// </summary>
        public float SetedfactLength;
        /// <summary>
        /// Bounds and spans indexed by Ground_Pos_ID.
        /// </summary>
        public float[] P_pos;
        /// <summary>
        /// Heights indexed [z][x]: DivideCount rows of DivideCount values.
        /// </summary>
        public float[][] HeightMap;



        public float GetLandHeight(ref Vector3 _Pos)
        {
            float ret = 0;
            float s1, s2;
            // Example: X_min at -100 and SetedFact[0] of 2.56 put X = 0.2 at al_x 256.512, which
            // is column 256 with remX 0.512.
            float al_x = (_Pos.X - this.P_pos[(int)Ground_Pos_ID.X_min]) * this.SetedFact[0];
            float al_z = (_Pos.Z - this.P_pos[(int)Ground_Pos_ID.Z_min]) * this.SetedFact[1];
            int x = (int)System.Math.Floor(al_x);
            int z = (int)System.Math.Floor(al_z);
            // Returns 0 for the last row and column and for anything outside the map, so zero can
            // also mean out of bounds.
            if (z < 0
                    || x < 0
                    || z >= HeightMap.Length - 1 || x >= HeightMap[0].Length - 1)
            {
                return ret;
            }

            // The fractions serve as blend weights; the bounds check guarantees non-negative
            // values here, so % 1 leaves just the part after the decimal point.
            float remZ = al_z % 1f;
            float d11 = HeightMap[z + 0][x + 0];
            float d21 = HeightMap[z + 1][x + 0];
            float d12 = HeightMap[z + 0][x + 1];
            float d22 = HeightMap[z + 1][x + 1];

            float remX = al_x % 1f;
            // Blends along X on rows z and z+1, then along Z between the two results; a zero
            // fraction skips the Lerp and takes the lower sample.
            if (remX != 0)
            {
                s1 = MathHelper.Lerp(d11, d12, remX);
                s2 = MathHelper.Lerp(d21, d22, remX);
            }
            else
            {
                s1 = d11;
                s2 = d21;
            }

            if (remZ != 0)
            {
                ret = MathHelper.Lerp(s1, s2, remZ);
            }
            else
            {
                ret = s1;
            }

           

            return ret;
        }



        /// <summary>
        /// ある超座標から床の配置を得る
        /// </summary>
        /// <param name="_Pos">Landの内側じゃなかったら０を返す</param>
        /// <param name="tgtAl_x">得られる配置</param>
        /// <param name="tgtAl_z">得られる配置</param>
        /// <returns></returns>
        public float GetLandHeight(ref Vector3 _Pos, out float tgtAl_x, out float tgtAl_z)
        {
            float ret = 0;
            float s1, s2;
            float al_x = (_Pos.X - this.P_pos[(int)Ground_Pos_ID.X_min]) * this.SetedFact[0];
            float al_z = (_Pos.Z- this.P_pos[(int)Ground_Pos_ID.Z_min]) * this.SetedFact[1];
            int x = (int)System.Math.Floor(al_x);
            int z = (int)System.Math.Floor(al_z);
            if (z < 0
                    || x < 0
                    || z >= HeightMap.Length - 1 || x >= HeightMap[0].Length - 1)
            {
                // Outside the map both coordinates come back as -1, a value no in-range coordinate
                // can take, along with a height of 0.
                tgtAl_x = -1.0f;
                tgtAl_z = -1.0f;
                return ret;
            }

            // Inside the map the caller receives the same fractional grid coordinates used for the
            // blend.
            tgtAl_x = al_x;
            tgtAl_z = al_z;
            float remZ = al_z % 1f;
            float d11 = HeightMap[z + 0][x + 0];
            float d21 = HeightMap[z + 1][x + 0];
            float d12 = HeightMap[z + 0][x + 1];
            float d22 = HeightMap[z + 1][x + 1];

            float remX = al_x % 1f;
            if (remX != 0)
            {
                s1 = MathHelper.Lerp(d11, d12, remX);
                s2 = MathHelper.Lerp(d21, d22, remX);
            }
            else
            {
                s1 = d11;
                s2 = d21;
            }

            if (remZ != 0)
            {
                ret = MathHelper.Lerp(s1, s2, remZ);
            }
            else
            {
                ret = s1;
            }
          

            return ret;
        }

    }
}
