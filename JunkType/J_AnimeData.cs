/*
 * Loads baked skeletal animation data from content. J_AnimeReader reads inverse bind pose
 * matrices, parent bone indices and per-bone frame matrices, in that order, into a J_AnimeData.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace JunkType
{
    public class J_AnimeReader : ContentTypeReader<J_AnimeData>
    {
        protected override J_AnimeData Read(ContentReader input, J_AnimeData existingInstance)
        {
            J_AnimeData data = new J_AnimeData();
            // The read order must match the order in which the content was written.
            data.InverseBindPose = input.ReadObject< Matrix[] >();
            data.BoneIndex_Pearent = input.ReadObject<Int32[]>();
            data.MotionFrames = input.ReadObject<Matrix[][]>();
            return data;
        }
    }
    public class J_AnimeData
    {
        /// <summary>
        /// Outer index is the bone, inner the frame, as J_AnimeProcessor bakes them.
        /// </summary>
        public Microsoft.Xna.Framework.Matrix[][] MotionFrames;
        public Microsoft.Xna.Framework.Matrix[] InverseBindPose;
        public Int32[] BoneIndex_Pearent;
    }
}
