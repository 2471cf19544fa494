#region Using Statements
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using System.Diagnostics;
using System.IO;
#endregion

namespace BoneReadPipe2
{
    /// <summary>
    /// Content processor that runs the standard ModelProcessor and then attaches baked per-frame
    /// bone matrices, inverse bind poses and parent indices to ModelContent.Tag as a J_AnimeData.
    /// </summary>
    [ContentProcessor(DisplayName = "BoneReadPipe2.J_AnimeProcessor")]
    public class J_AnimeProcessor : ModelProcessor
    {
        #region 拡張項目

        private bool PutScaleFlg = false;

        [DisplayName("Put Scale Data")]
        [Description("スケール情報を扱うかどうかのフラグ。 ")]
        [DefaultValue(false)]
        public bool PutScale
        {
            get { return PutScaleFlg; }
            set { PutScaleFlg = value; }
        }

        // アニメーション使用ボーンの列挙
        private List<string> HlslPutBoneName = null;

        #endregion


        /// <summary>
        /// One entry per animation channel, in the order channels are met, across all animations of
        /// the skeleton; keys are sorted by keyNum.
        /// </summary>
        List<MotionBone> MotionBones;

        int nowMbIndex = 0;

        private struct KeyFrame
        {
            public int keyNum;
            public Matrix mx;//KeyFlamePart
        }

        private struct MotionBone
        {
            public String boneName;
            public List<KeyFrame> keys;
        }
        private Matrix[][] RemakingFrame = null;
        private Matrix[][] ComplishedFrame = null;

        private List<Matrix> bindPose = new List<Matrix>();
        private List<Matrix> inverseBindPose = new List<Matrix>();
        private List<int> skeletonHierarchy = new List<int>();

        // 実際に扱うことになるフレーム数
        int lastFrameInt = 0;
        public override ModelContent Process(NodeContent input,
                                             ContentProcessorContext context)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            // Chain to the base ModelProcessor class so it can convert the model data.  
            ProcessTangents(input, context);//接線空間生成
            ModelContent model = base.Process(input, context);

            // ボーン配列作って　初期化
            try
            {
                this.MotionBones = new List<MotionBone>();
                lastFrameInt = 0;

                // あみのボーンを見つける
                BoneContent skeleton = MeshHelper.FindSkeleton(input);
                FlattenTransforms(input, skeleton);

                // あみのニャ値
                IList<BoneContent> bones = MeshHelper.FlattenSkeleton(skeleton);

                foreach (var anim in skeleton.Animations)
                {
                    foreach (KeyValuePair<string, AnimationChannel> channel in anim.Value.Channels)
                    {   // モーションボーン登録
                        MotionBone motionBone;
                        motionBone.boneName = channel.Key;
                        motionBone.keys = new List<KeyFrame>();
                        // キーフレームの登録
                        foreach (AnimationKeyframe keyframe in channel.Value)
                        {
                            KeyFrame kf;
                            // The key time rounded to the nearest 1/60 s frame (XNA's default game
                            // step) is the frame index, so keys 0.4s and 0.9s land on frames 24 and 54.
                            kf.keyNum = (int)Math.Round(keyframe.Time.TotalSeconds * 60);
                            kf.mx = keyframe.Transform;

                            // キーフレームにフレーム分登録
                            motionBone.keys.Add(kf);

                            // 最終フレーム保護
                            if (lastFrameInt < kf.keyNum) lastFrameInt = kf.keyNum;
                        }
                        // ソート
                        motionBone.keys.Sort(CompareKeyframeTimes);

                        // モーションボーン追加
                        this.MotionBones.Add(motionBone);
                    }
                }

                #region ボーン紐付情報を記録
                foreach (BoneContent bone in bones)
                {
                    // The root bone has Identity as the bind pose.
                    bindPose.Add(bone.Transform);

                    // Inverting the absolute transform maps a model-space vertex into the bone's
                    // local space at rest; a singular bone transform gives an unusable matrix
                    // here.
                    inverseBindPose.Add(Matrix.Invert(bone.AbsoluteTransform));
                    // The root's Parent is not a BoneContent, so "as" yields null, IndexOf returns
                    // -1 and the root is stored with parent -1.
                    skeletonHierarchy.Add(bones.IndexOf((bone.Parent as BoneContent)));
                }
                #endregion

                // 余剰フレーム補填加工
                ReadAime_Step2();

                // ボーン順に畳み込む
                ReadAime_Step3(bones);

                // 出荷データを登録.                                                                   
                J_AnimeData data = new J_AnimeData();
                data.InverseBindPose = inverseBindPose.ToArray();
                data.MotionFrames = ComplishedFrame;
                data.BoneIndex_Pearent = skeletonHierarchy.ToArray();

                model.Tag = data;

                {
                    // ボーン情報出力
                    // 事情処理に任せる(ストリーム閉じ忘れ対策)
                    using (StreamWriter sw = new StreamWriter(input.Identity.SourceFilename + "_Bones"))
                    {
                        int j = 0;
                        foreach (var bone in bones)
                        {
                            sw.WriteLine(j + ":" + bone.Name);
                            j++;
                        }
                    }
                }

            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so the build reports the failure
                // unchanged.
                throw;
            }

            return model;
        }
        #region FBX行列処理
        // Per-vertex tangent vectors are necessary to support normal mapping. 
        /// <summary> 
        /// This subroutine of Process generates the tangent frame for normal mapping. 
        /// It must be processed before calling the Process method on the base. 
        /// </summary> 
        private void ProcessTangents(NodeContent input,
                                     ContentProcessorContext context)
        {
            MeshContent mesh = input as MeshContent;

            if (mesh != null)
            {
                MeshHelper.CalculateTangentFrames(mesh,
                                                  VertexChannelNames.TextureCoordinate(0),
                                                  VertexChannelNames.Tangent(0),
                                                  VertexChannelNames.Binormal(0));
            }

            foreach (NodeContent child in input.Children)
            {
                ProcessTangents(child, context);
            }
        }

        /// <summary> 
        /// Comparison function for sorting keyframes into ascending time order.
        /// </summary> 
        static int CompareKeyframeTimes(KeyFrame a, KeyFrame b)
        {
            return a.keyNum.CompareTo(b.keyNum);
        }

        /// <summary> 
        /// Recursively collapses transforms so that every node except the skeleton 
        /// root node has an Identity transform. 
        /// </summary>
        static void FlattenTransforms(NodeContent node, BoneContent skeleton)
        {
            foreach (NodeContent child in node.Children)
            {
                // Don't process the skeleton, because that is special. 
                if (child == skeleton)
                    continue;

                // 暫定的に現在の状態をスキンデータに注ぎ込む.
                MeshHelper.TransformScene(child, child.Transform);

                // The transform was just baked into the child's geometry, so resetting it to
                // Identity prevents applying it twice.
                child.Transform = Matrix.Identity;

                // recurse
                FlattenTransforms(child, skeleton);
            }
        }
        #endregion

        #region Step2 余剰補填工程
        /// <summary>
        /// Expands each channel's sparse keys into one matrix per frame, for frames 0 through the
        /// last key frame.
        /// </summary>
        void ReadAime_Step2()
        {
            // 最大値の余剰を取得
            lastFrameInt++;

            // モーションボーンの行列配列を作る
            RemakingFrame = new Matrix[MotionBones.Count][];

            // リメイクフレームを満たす
            int j = 0;
            foreach (var bone in MotionBones)
            {
                // フレーム行列用の配列を確保
                RemakingFrame[j] = new Matrix[lastFrameInt];

                // Key間繋ぎのための変数を初期化
                int startNum = 0;
                int endNum = 0;
                for (int i = 0; i < bone.keys.Count; i++)
                {
                    endNum = bone.keys[i].keyNum;

                    // Number of frames from the frame after the previous key up to this key; 0 or
                    // less means the key sits on the next free frame or overlaps an earlier one.
                    int gapFrames = endNum - startNum;

                    if (gapFrames > 0)
                    {
                        // Blend steps run from 1/(gapFrames+1) up to 1, so the last frame written
                        // equals this key. With gapFrames = 3: 0.25, 0.5, 0.75, 1.0.
                        float nowfact = 1.0f / (gapFrames + 1);
                        for (int a = 0; a <= gapFrames; a++)
                        {   // frameキー間追加
                            // For i = 0 (a first key after frame 0) there is no earlier key, so the
                            // frames up to it hold the first key.
                            RemakingMxConvQ(
                                bone.keys[Math.Max(i - 1, 0)].mx, bone.keys[i].mx, // 行列を引数
                                ref RemakingFrame[j][startNum + a],   // 格納場所
                                (nowfact * (a + 1)));                 // 補正値
                        }
                    }
                    else
                    {
                        RemakingFrame[j][endNum] = bone.keys[i].mx;
                    }

                    // The next gap starts right after this key. Because the sort puts keys in
                    // ascending order, a duplicate keyNum gives a negative gapFrames and the later
                    // key overwrites its own frame.
                    startNum = endNum + 1;
                }

                // 余剰フレームを最終フレームで満たす
                if (startNum != lastFrameInt)
                {
                    for (int l = startNum; l < lastFrameInt; l++)
                    {
                        // Frames after the last key hold that key's pose. With no keys, endNum is
                        // 0, so every frame copies frame 0, which stays all-zero.
                        RemakingFrame[j][l] = RemakingFrame[j][endNum];
                    }
                }
                j++;
            }
        }

        /// <summary>
        /// Blends two key matrices into m3 at fact (0 = m1, 1 = m2): scale is lerped, rotation
        /// slerped and translation lerped, then combined in scale, rotation, translation order.
        /// </summary>
        private void RemakingMxConvQ(Matrix m1, Matrix m2, ref Matrix m3, float fact)
        {
            Vector3 translation1;
            Quaternion rotation1;
            Vector3 scale1;

            m1.Decompose(out scale1, out rotation1, out translation1);
            Vector3 translation2;
            Quaternion rotation2;
            Vector3 scale2;
            m2.Decompose(out scale2, out rotation2, out translation2);
            m3 = Matrix.Identity;

            #region 拡張項目
            // With scale off, the result always has unit scale, even if the keys were scaled.
            if (PutScaleFlg)
            {
                m3 = Matrix.CreateScale(Vector3.Lerp(scale1, scale2, fact));
            }
            #endregion

            m3 *= Matrix.CreateFromQuaternion(Quaternion.Slerp(rotation1, rotation2, fact));
            m3 *= Matrix.CreateTranslation(Vector3.Lerp(translation1, translation2, fact));
        }


        #endregion

        #region Step3 ボーン順に畳み込む

        void ReadAime_Step3(IList<BoneContent> bContent)
        {
            // 置き場
            ComplishedFrame = new Matrix[bContent.Count][];
            // 畳込みループ
            for (int i = 0; i < bContent.Count; i++)
            {
                // Every bone gets lastFrameInt frames, as every channel has; with no channels at
                // all that is one frame.
                ComplishedFrame[i] = new Matrix[lastFrameInt];
                bool findFlg = false;
                // 対応するボーンを探すループ
                int j = 0;
                foreach (var bone in MotionBones)
                {
                    // Bones are matched to channels by exact, case-sensitive name; the first
                    // matching channel wins.
                    if (bone.boneName.Equals(bContent[i].Name))
                    {
                        findFlg = true;

                        // リメイク配列の指し示すフレームデータを新配列にコピー
                        for (int m = 0; m < RemakingFrame[0].Length; m++)
                        {
                            ComplishedFrame[i][m] = RemakingFrame[j][m];
                        }
                        break;
                    }

                    j++;
                }

                // 見つからなかったボーンは、単位行列からAnimation行列を構成
                if (findFlg == false)
                {
                    // Logs the name of each bone that has no animation channel to the build
                    // console.
                    Console.WriteLine(bContent[i].Name);
                    for (int m = 0; m < lastFrameInt; m++)
                    {
                        ComplishedFrame[i][m] = Matrix.Identity;
                    }// 全フレーム初期値
                }
            }
        }

        #endregion
    }
}
