using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace BoneReadPipe2
{
    /// <summary>
    /// Runtime container: MotionFrames[bone][frame] and InverseBindPose[bone] both follow the
    /// flattened skeleton order, and BoneIndex_Pearent gives -1 for the root.
    /// </summary>
    public class J_AnimeData
    {
        // アニメキーはフレーム単位で変更位置を保存し補完で使う。
        // ここで補完しても、フレーム間の補完からは逃れられない。
        // 余剰ボーンは定数で補完する。
        public Matrix[][] MotionFrames;
        /// <summary>
        /// 動かないときの行列。
        /// ボーンの逆行列からなる配列を取得する。
        /// </summary>
        public Matrix[] InverseBindPose;
        /// <summary>
        /// ボーン構造を配列で取得できれば良い。
        /// </summary>
        public int[] BoneIndex_Pearent;
    }
}
