/*
 * Samples terrain height from a grid of stored heights by bilinear interpolation. HeightMapReader
 * builds a HeightMapSetter from content. GetLandHeight turns a world X/Z into fractional grid
 * coordinates, using the origin in P_pos and the per-axis scale in SetedFact. It then reads the
 * four surrounding samples and blends them along X, then along Z. Positions off the grid give 0,
 * and the second overload also reports the grid coordinates.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace JunkType
{
    public struct HeightMapSetter {
        public float[] SetedFact;
        public float SetedfactLength;
        public float[] P_pos;
        /// <summary>
        /// Indexed as [z][x]. The bounds check reads only row 0's length, so every row needs at
        /// least that many entries.
        /// </summary>
        public float[][] HeightMap;
        /// <summary>
        /// For example, with al_x 5.25 and al_z 2.5, corners 10 and 14 in row 2 and 20 and 24 in
        /// row 3 give s1 11 and s2 21, so the height is 16.
        /// </summary>
        public float GetLandHeight(ref Vector3 _Pos)
        {
            float ReturnVal = 0f;
            float s1;
            float s2;
            // Grid coordinates: offset from P_pos, then scaled per axis. For example, X 12.5 with
            // X_min 10 and SetedFact[0] 2 gives 5.0.
            float al_x = (_Pos.X - P_pos[(int)Ground_Pos_ID.X_min]) * SetedFact[0];
            float al_z = (_Pos.Z - P_pos[(int)Ground_Pos_ID.Z_min]) * SetedFact[1];
            int x = (int)Math.Floor(al_x);
            int z = (int)Math.Floor(al_z);
            // Positions with a floor index below 0, or at the last index or beyond, return 0.
            // This keeps the +1 neighbour reads inside the arrays.
            if (x < 0 || x >= HeightMap[0].Length - 1 || z < 0 || z >= HeightMap.Length - 1)
            {
                return ReturnVal;
            }
            // Fractional part in 0..1, since al_z is 0 or more here. At 5.25 the weight is 0.25
            // toward the next row.
            float remZ = al_z % 1f;
            float d11 = HeightMap[z][x];
            float d21 = HeightMap[z + 1][x];
            float d12 = HeightMap[z][x + 1];
            float d22 = HeightMap[z + 1][x + 1];
            float remX = al_x % 1f;
            // A whole-number coordinate returns the sample itself without calling Lerp.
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
                ReturnVal = MathHelper.Lerp(s1, s2, remZ);
            }
            else
            {
                ReturnVal = s1;
            }
            return ReturnVal;
        }
        /// <summary>
        /// Same sampling as the first overload, but it also outputs the grid coordinates it used.
        /// </summary>
        public float GetLandHeight(ref Vector3 _Pos, out float tgtAl_x, out float tgtAl_z)
        {
            float ReturnVal = 0f;
            float s1;
            float s2;
            float al_x = (_Pos.X - P_pos[(int)Ground_Pos_ID.X_min]) * SetedFact[0];
            float al_z = (_Pos.Z - P_pos[(int)Ground_Pos_ID.Z_min]) * SetedFact[1];
            int x = (int)Math.Floor(al_x);
            int z = (int)Math.Floor(al_z);
            if (x < 0 || x >= HeightMap[0].Length - 1 || z < 0 || z >= HeightMap.Length - 1)
            {
                // In-grid coordinates are never negative, so -1 marks the off-grid case.
                tgtAl_x = -1f;
                tgtAl_z = -1f;
                return ReturnVal;
            }
            tgtAl_x = al_x;
            tgtAl_z = al_z;
            float remZ = al_z % 1f;
            float d11 = HeightMap[z][x];
            float d21 = HeightMap[z + 1][x];
            float d12 = HeightMap[z][x + 1];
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
                ReturnVal = MathHelper.Lerp(s1, s2, remZ);
            }
            else
            {
                ReturnVal = s1;
            }
            return ReturnVal;
        }
    }
    public class HeightMapReader : ContentTypeReader<HeightMapSetter>
    {
        protected override HeightMapSetter Read(ContentReader input, HeightMapSetter existingInstance)
        {
            // Fields are read in the order they were written, so this sequence must match the
            // content.
            return new HeightMapSetter
            {
                SetedFact = input.ReadObject<float[]>(),
                SetedfactLength = input.ReadObject<float>(),
                P_pos = input.ReadObject<float[]>(),
                HeightMap = input.ReadObject<float[][]>()
            };
        }
    }
}
