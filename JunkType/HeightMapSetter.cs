using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace JunkType
{
    /// <summary>
    /// Height grid sampled by world X and Z. HeightMap is indexed [z row][x column], and all rows
    /// are taken to be as long as row 0.
    /// </summary>
    public struct HeightMapSetter {
        public float[] SetedFact;
        public float SetedfactLength;
        public float[] P_pos;
        public float[][] HeightMap;
        public float GetLandHeight(ref Vector3 _Pos)
        {
            float ReturnVal = 0f;
            float num9;
            float num10;
            // Grid coordinates: offset from P_pos, then scaled per axis. For example, X 12.5 with
            // P_pos[0] 10 and SetedFact[0] 2 gives 5.0.
            float num3 = (_Pos.X - P_pos[0]) * SetedFact[0];
            float num4 = (_Pos.Z - P_pos[2]) * SetedFact[1];
            int num5 = (int)Math.Floor((double)num3);
            int num6 = (int)Math.Floor((double)num4);
            // Positions with a floor index below 0, or at the last index or beyond, return 0.
            // This keeps the +1 neighbour reads inside the arrays.
            if (num5 < 0 || num5 >= HeightMap[0].Length - 1 || num6 < 0 || num6 >= HeightMap.Length - 1)
            {
                return ReturnVal;
            }
            // Fractional part in 0..1, since num4 is 0 or more here. At 5.25 the weight is 0.25
            // toward the next row.
            float num7 = num4 % 1f;
            float num10_11 = HeightMap[num6][num5];
            float num10_12 = HeightMap[num6 + 1][num5];
            float num10_31 = HeightMap[num6][num5 + 1];
            float num10_32 = HeightMap[num6 + 1][num5 + 1];
            float num8 = num3 % 1f;
            // Bilinear blend: along X first on both rows, then between the rows along Z. The zero
            // checks only skip a Lerp whose result would be the same.
            if (num8 != 0)
            {
                num9 = MathHelper.Lerp(num10_11, num10_31, num8);
                num10 = MathHelper.Lerp(num10_12, num10_32, num8);
            }
            else
            {
                num9 = num10_11;
                num10 = num10_12;
            }
            if (num7 != 0)
            {
                ReturnVal = MathHelper.Lerp(num9, num10, num7);
            }
            else
            {
                ReturnVal = num9;
            }
            return ReturnVal;
        }
        /// <summary>
        /// Same sampling, but also gives the unrounded grid coordinates. Both are -1 when the
        /// position falls outside the sampled area.
        /// </summary>
        public float GetLandHeight(ref Vector3 _Pos, out float tgtAl_x, out float tgtAl_z)
        {
            float ReturnVal = 0f;
            float num9;
            float num10;
            float num3 = (_Pos.X - P_pos[0]) * SetedFact[0];
            float num4 = (_Pos.Z - P_pos[2]) * SetedFact[1];
            int num5 = (int)Math.Floor((double)num3);
            int num6 = (int)Math.Floor((double)num4);
            if (num5 < 0 || num5 >= HeightMap[0].Length - 1 || num6 < 0 || num6 >= HeightMap.Length - 1)
            {
                tgtAl_x = -1f;
                tgtAl_z = -1f;
                return ReturnVal;
            }
            tgtAl_x = num3;
            tgtAl_z = num4;
            float num7 = num4 % 1f;
            float num10_11 = HeightMap[num6][num5];
            float num10_12 = HeightMap[num6 + 1][num5];
            float num10_31 = HeightMap[num6][num5 + 1];
            float num10_32 = HeightMap[num6 + 1][num5 + 1];
            float num8 = num3 % 1f;
            if (num8 != 0)
            {
                num9 = MathHelper.Lerp(num10_11, num10_31, num8);
                num10 = MathHelper.Lerp(num10_12, num10_32, num8);
            }
            else
            {
                num9 = num10_11;
                num10 = num10_12;
            }
            if (num7 != 0)
            {
                ReturnVal = MathHelper.Lerp(num9, num10, num7);
            }
            else
            {
                ReturnVal = num9;
            }
            return ReturnVal;
        }
    }
    /// <summary>
    /// Field order must match the order the asset was written in.
    /// </summary>
    public class HeightMapReader : ContentTypeReader<HeightMapSetter>
    {
        protected override HeightMapSetter Read(ContentReader input, HeightMapSetter existingInstance)
        {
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
