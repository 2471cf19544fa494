/*
 * Rebuilds J_AnimeData at load time, reading inverse bind poses, parent bone indices and per-bone
 * frame matrices in the order the writer stored them.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace BoneReadPipe2
{
    public class J_AnimeReader : ContentTypeReader<J_AnimeData>
    {
        protected override J_AnimeData Read(ContentReader input, J_AnimeData existingInstance)
        {
            J_AnimeData data = new J_AnimeData();

            data.InverseBindPose = input.ReadObject<Matrix[]>();
            data.BoneIndex_Pearent = input.ReadObject<int[]>();//スケルトン情報
            data.MotionFrames = input.ReadObject<Matrix[][]>();

            return data;
        }
    }
}
