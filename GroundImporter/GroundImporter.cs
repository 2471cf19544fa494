/*
 * Content-pipeline processor that builds a model in the usual way, then bakes a square grid of
 * ground heights into the model's Tag for lookup at run time. Process collects every mesh triangle
 * and the model's X, Y and Z bounds. process2 then sizes the grid from the X and Z spans and
 * buckets the triangles into a coarse, overlapping 31 by 31 grid. It casts one vertical segment
 * per grid cell through getHeight and Judge_Line_Plane to find the highest surface, and fills the
 * cells that got no hit according to UnHitFill. When PutHeightFile is set, a grayscale PNG of the
 * result is written next to the source file. putObj, TriangleList and BpoLists are shared instance
 * state filled in that order, so the steps only work in the sequence Process runs them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Intermediate;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using System.ComponentModel;


namespace GroundImporter
{
    /// <summary>
    /// Registered as a content processor, so the pipeline runs Process on each imported node tree;
    /// the public properties below appear as processor parameters through their Description,
    /// DefaultValue and DisplayName attributes.
    /// </summary>
    [ContentProcessor(DisplayName = "GroundImporter")]
    public class GroundImporter : ModelProcessor
    {
        /// <summary>
        /// Chooses how process_2_2 treats a grid cell whose vertical cast hit nothing: marge
        /// averages hit neighbours, maxhit writes Y_max, and minvalue and maxvalue write -1000000
        /// and 1000000.
        /// </summary>
        public enum enHitFlg
        {
            marge,
            maxhit,
            minvalue,
            maxvalue
        }

        /// <summary>
        /// 三角形ポリゴン
        /// </summary>
        private struct Triangle
        {
            /// <summary>
            /// The three corners in index order; this order sets the direction of the face normal
            /// computed in Judge_Line_Plane.
            /// </summary>
            public Vector3[] vx;
            /// <summary>
            /// Mean of the three corners, read only by DivideTriangle to decide which coarse
            /// buckets receive the triangle.
            /// </summary>
            public Vector3 center;
        }

        /// <summary>
        /// 二重四分木のセグメント数
        /// </summary>
        int BpoSegment1 = 30;

        /// <summary>
        /// 二重四分木のセグメントの重複度
        /// </summary>
        float BpoSegment2 = 30.0f;


        /// <summary>
        /// 点群配列の要素数
        /// </summary>
        ushort Dividecount = 512;



        /// <summary>
        /// 三角形ポリゴンを保存するリスト
        /// </summary>
        List<Triangle> TriangleList = new List<Triangle>();


        /// <summary>
        /// 図形の分割数。多ければ多いほど制度はあがるが、計算処理は重くなり実行時のメモリを消費する。標準は512
        /// </summary>
        [Description("図形の分割数。多ければ多いほど制度はあがるが、計算処理は重くなり実行時のメモリを消費する。標準は512")]
        [DefaultValue(512)]
        [DisplayName("Divide Count")]
        public ushort DivideCount { get { return Dividecount; } set { Dividecount = value; } }
        /// <summary>
        /// Never assigned, so it stays zero and the DivideCount override in Process never runs.
        /// </summary>
        private ushort PowerdDivide;

        /// <summary>
        /// 衝突点が検出できなかった場合の動作。
        /// 　trueであった場合、存在した頂点の中の最も低い点を使用する。falseの場合は float.MinValue を使用する
        /// </summary>

        [Description("衝突点が検出できなかった場合の動作。　trueであった場合、存在した頂点の中の最も低い点を使用する。falseの場合は float.MinValue を使用する")]
        [DefaultValue(enHitFlg.marge)]
        [DisplayName("UnHit Fill LowestPoint")]
        public enHitFlg UnHitFill { get { return UnHitfill; } set { UnHitfill = value; } }
        /// <summary>
        /// Left unset it holds marge, the enum's first value, which matches the declared
        /// DefaultValue.
        /// </summary>
        enHitFlg UnHitfill;

        /// <summary>
        /// 高さマップ検出結果を画像として出力するかどうかのフラグ。trueなら、アセット名+ _h.png のファイルが作成される。 
        /// </summary>
        /// 
        [Description("高さマップ検出結果を画像として出力するかどうかのフラグ。trueなら、アセット名+ _h.png のファイルが作成される。 ")]
        [DefaultValue(false)]
        [DisplayName("Put HeightProcessed Image")]
        public bool PutHeightFile { get { return Putheightfile; } set { Putheightfile = value; } }
        /// <summary>
        /// Starts false, so no image is written unless the property is set.
        /// </summary>
        private bool Putheightfile;


        /// <summary>
        /// 書き込む中身
        /// </summary>
        HeightMapSetter putObj;


        /// <summary>
        /// Runs the standard model build first, then computes the height map and attaches it as
        /// model.Tag, where HeightMapSetterWriter serializes it alongside the model.
        /// </summary>
        public override ModelContent Process(NodeContent input, ContentProcessorContext context)
        {
            // Pauses in the debugger whenever one is attached to the build process, so the
            // processor can be stepped through during a content build.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }


            // Must run before base.Process so that every mesh already carries tangent and binormal
            // channels when the model is built.
            ProcessTangents(input, context);

            ModelContent model = base.Process(input, context);

            // putObj is rebuilt on each Process call; its arrays are the shared state that the
            // later steps fill.
            putObj = new HeightMapSetter();
            putObj.SetedFact = new float[2];
            // Sized by Ground_Pos_ID.maxval so that every named index, including the three span
            // slots, fits.
            putObj.P_pos = new float[(int)Ground_Pos_ID.maxval];
            // Maxima start at float.MinValue and minima at float.MaxValue so that the first vertex
            // seen sets every bound; if no mesh is found they keep these values.
            putObj.P_pos[(int)Ground_Pos_ID.X_max] = float.MinValue;
            putObj.P_pos[(int)Ground_Pos_ID.X_min] = float.MaxValue;
            putObj.P_pos[(int)Ground_Pos_ID.Z_max] = float.MinValue;
            putObj.P_pos[(int)Ground_Pos_ID.Z_min] = float.MaxValue;
            putObj.P_pos[(int)Ground_Pos_ID.Y_max] = float.MinValue;
            putObj.P_pos[(int)Ground_Pos_ID.Y_min] = float.MaxValue;
            try 
            {
                // Fills TriangleList and widens the bounds; it must come before process2, which
                // derives every grid size from those bounds.
                TraverseHierarchy(input);
                {
                    if (this.PowerdDivide != 0) DivideCount = PowerdDivide;
                }
                // Only the outer array is allocated here; process2 allocates each row of
                // DivideCount floats as it samples, giving a DivideCount by DivideCount grid
                // indexed [z][x].
                putObj.HeightMap = new float[DivideCount][];


                // Samples the whole grid, then fills the cells that got no hit.
                process2();
                if (PutHeightFile)
                {
                    // The image path is the full source file name with _h.png appended, so it
                    // lands in the same folder.
                    process3(input.Identity.SourceFilename);
                }
            }
            catch (Exception e)
            {
                // The rethrown exception carries only the message of the one that was caught.
                throw new NotImplementedException(e.Message);
            }


            // HeightMapSetter is a struct, so Tag holds a boxed copy; the arrays inside it are the
            // same objects.
            model.Tag = putObj;
            return model;
        }

        /// <summary>
        /// Tangent 未定義だとエラー出すので。
        /// </summary>
        /// <param name="input"></param>
        /// <param name="context"></param>
        private void ProcessTangents(NodeContent input, ContentProcessorContext context)
        {
            MeshContent mesh = input as MeshContent;

            if (mesh != null)
            {
                // Tangent and binormal channels are derived from the first texture coordinate
                // channel.
                MeshHelper.CalculateTangentFrames(mesh, VertexChannelNames.TextureCoordinate(0), VertexChannelNames.Tangent(0), VertexChannelNames.Binormal(0));
            }

            // Recurse over any child nodes.
            foreach (NodeContent child in input.Children)
            {
                // Recursing covers the whole tree, so meshes at any depth get tangent frames.
                ProcessTangents(child, context);
            }
        }



        /// <summary>
        /// Walks the children before the node itself, turns every mesh's geometry into Triangle
        /// entries in TriangleList, and grows the min/max bounds in putObj.P_pos from each corner.
        /// </summary>
        private void TraverseHierarchy(NodeContent node)
        {

            // まず子ノードの処理を行う
            foreach (NodeContent child in node.Children)
            {
                TraverseHierarchy(child);
            }

            // ノードがメッシュを持っていたら
            MeshContent mesh = node as MeshContent;
            if (mesh != null)
            {
                foreach (GeometryContent geom in mesh.Geometry)
                {
                    // Indices はそれぞれの頂点のインデックス値が格納されている。
                    IList<int> indices = geom.Indices;
                    // Vertices は一つの要素が 一つの頂点 となっており、その頂点が持っている情報はすべて格納されている。
                    IList<Vector3> posList = geom.Vertices.Positions;
       

                    // Indices から Vertices の情報を持ってくる。
                    // (1) パターンは3角形なので、三つのインデックスで一つの三角形ポリゴンになる。
                    for (int i = 0; i < indices.Count; i += 3)
                    {
                        // 三つのインデックスで一つの有効な三角形を構成している。
                        int i1 = indices[i + 0];
                        // Reads the indices in groups of three as a triangle list, so the index
                        // count is expected to be a multiple of three.
                        int i2 = indices[i + 1];
                        int i3 = indices[i + 2];
                        Triangle triangle = new Triangle();

                        triangle.vx = new Vector3[3];
                        // Each index selects a position in this geometry's own Positions list.
                        triangle.vx[0] = posList[i1];
                        triangle.vx[1] = posList[i2];
                        triangle.vx[2] = posList[i3];
                        // Centroid example: corners (0,0,0), (3,0,0) and (0,0,3) sum to (3,0,3),
                        // giving a center of (1,0,1).
                        triangle.center = Vector3.Add(posList[i1], posList[i2]);
                        triangle.center = Vector3.Add(triangle.center, posList[i3]);
                        triangle.center = triangle.center / 3;
                        TriangleList.Add(triangle);




                        // The bounds are taken from every corner, not just from the centers, so
                        // the extents cover the whole model.
                        foreach (Vector3 vec in triangle.vx)
                        {
                            // Posのmin と max 算出
                            if (putObj.P_pos[(int)Ground_Pos_ID.X_max] < vec.X)
                            {
                                putObj.P_pos[(int)Ground_Pos_ID.X_max] = vec.X;
                            }
                            if (putObj.P_pos[(int)Ground_Pos_ID.X_min] > vec.X)
                            {
                                putObj.P_pos[(int)Ground_Pos_ID.X_min] = vec.X;
                            }

                            if (putObj.P_pos[(int)Ground_Pos_ID.Y_max] < vec.Y)
                            {
                                putObj.P_pos[(int)Ground_Pos_ID.Y_max] = vec.Y;
                            }
                            if (putObj.P_pos[(int)Ground_Pos_ID.Y_min] > vec.Y)
                            {
                                putObj.P_pos[(int)Ground_Pos_ID.Y_min] = vec.Y;
                            }

                            if (putObj.P_pos[(int)Ground_Pos_ID.Z_max] < vec.Z)
                            {
                                putObj.P_pos[(int)Ground_Pos_ID.Z_max] = vec.Z;
                            }
                            if (putObj.P_pos[(int)Ground_Pos_ID.Z_min] > vec.Z)
                            {
                                putObj.P_pos[(int)Ground_Pos_ID.Z_min] = vec.Z;
                            }
                        }
                    }

                }

            }
        }


        /// <summary>
        /// ポリゴン全体のフレームの広さを取る
        /// </summary>
        private void getmaxes()
        {
            foreach (Triangle triangle in TriangleList)
            {
                foreach (Vector3 vec in triangle.vx)
                {
                    // Posのmin と max 算出
                    if (putObj.P_pos[(int)Ground_Pos_ID.X_max] < vec.X)
                    {
                        putObj.P_pos[(int)Ground_Pos_ID.X_max] = vec.X;
                    }
                    if (putObj.P_pos[(int)Ground_Pos_ID.X_min] > vec.X)
                    {
                        putObj.P_pos[(int)Ground_Pos_ID.X_min] = vec.X;
                    }

                    if (putObj.P_pos[(int)Ground_Pos_ID.Y_max] < vec.Y)
                    {
                        putObj.P_pos[(int)Ground_Pos_ID.Y_max] = vec.Y;
                    }
                    if (putObj.P_pos[(int)Ground_Pos_ID.Y_min] > vec.Y)
                    {
                        putObj.P_pos[(int)Ground_Pos_ID.Y_min] = vec.Y;
                    }

                    if (putObj.P_pos[(int)Ground_Pos_ID.Z_max] < vec.Z)
                    {
                        putObj.P_pos[(int)Ground_Pos_ID.Z_max] = vec.Z;
                    }
                    if (putObj.P_pos[(int)Ground_Pos_ID.Z_min] > vec.Z)
                    {
                        putObj.P_pos[(int)Ground_Pos_ID.Z_min] = vec.Z;
                    }
                }
            }
        }





        /// <summary>
        /// BPO で画像を分け加工する。総ポリゴンは予め取得しておく。
        /// </summary>
        float divideFactX;
        float divideFactZ;
        /// <summary>
        /// Buckets triangles into a (BpoSegment1+1) by (BpoSegment1+1) grid of overlapping cells so
        /// that getHeight tests only nearby triangles. It reads X_MintoMax and Z_MintoMax, so
        /// process2 must store them first.
        /// </summary>
        private void DivideTriangle()
        {
            // Node spacing example: an X span of 300 split into 30 segments gives 10, so node j
            // sits at X_min + 10*j, running from X_min to X_max.
            this.divideFactX = this.putObj.P_pos[(int)Ground_Pos_ID.X_MintoMax] / BpoSegment1;
            divideFactZ = putObj.P_pos[(int)Ground_Pos_ID.Z_MintoMax] / BpoSegment1;


            // The extra row and column give a node exactly at the maximum edge; the grid is
            // indexed [z][x].
            BpoLists = new List<Triangle>[this.BpoSegment1 + 1][];
            for (int i = 0; i < BpoLists.Length; i++)
            {
                BpoLists[i] = new List<Triangle>[this.BpoSegment1 + 1];
                for (int j = 0; j < BpoLists[i].Length; j++)
                {
                    BpoLists[i][j] = new List<Triangle>();
                }
            }



            foreach (Triangle triangle in TriangleList)
            {
                bool hit = false;
                for (int i = 0; i < BpoLists.Length; i++)
                {

                    float pZ = this.putObj.P_pos[(int)Ground_Pos_ID.Z_min] + (i * divideFactZ);
                    pZ = triangle.center.Z - pZ;
                    // A triangle joins every node whose distance from its center is under
                    // 2*spacing + BpoSegment2 on both axes. With a spacing of 10 the reach is 50,
                    // so a center 105 units past the minimum lands in the ten nodes from 60 to 150
                    // units past it, and one triangle appears in many lists.
                    if (Math.Abs(pZ) < divideFactZ * 2f + BpoSegment2)
                    {
                        for (int j = 0; j < BpoLists[0].Length; j++)
                        {
                            float pX = this.putObj.P_pos[(int)Ground_Pos_ID.X_min] + (j * divideFactX);
                            pX = triangle.center.X - pX;
                            if (Math.Abs(pX) < divideFactX * 2f + BpoSegment2)
                            {
                                hit = true;
                                BpoLists[i][j].Add(triangle);
                            }
                        }
                    }
                }
                // Each triangle must land in at least one bucket; because the reach is always
                // wider than half the node spacing, any center inside the bounds meets this.
                if (!hit) throw new Exception("VertexList Divide Err!!");
            }
        }

        /// <summary>
        /// Buckets built by DivideTriangle, indexed [z][x].
        /// </summary>
        private List<Triangle>[][] BpoLists;
        /// <summary>
        /// Width of one height-map cell along X (and, below, its depth along Z) in model units;
        /// both are set in process2.
        /// </summary>
        private float BPOtoAllay_X;
        private float BPOtoAllay_Z;



        /// <summary>
        /// Derives the spans and scale factors from the bounds and buckets the triangles. It then
        /// casts one vertical segment through the centre of every height-map cell and finally fills
        /// the cells that got no hit.
        /// </summary>
        private void process2()
        {
            putObj.SetedFact = new float[2];
            // Example: X from -100 to 100 gives a span of 200. With DivideCount 512 each cell is
            // 0.390625 wide and SetedFact[0] is 2.56 cells per unit, the factor GetLandHeight uses
            // to turn a position into a grid coordinate.
            float factNow = this.putObj.P_pos[(int)Ground_Pos_ID.X_max] - this.putObj.P_pos[(int)Ground_Pos_ID.X_min];
            this.putObj.P_pos[(int)Ground_Pos_ID.X_MintoMax] = factNow;
            this.BPOtoAllay_X = factNow / DivideCount;

            putObj.SetedFact[0] = DivideCount / factNow;
            factNow = this.putObj.P_pos[(int)Ground_Pos_ID.Z_max] - putObj.P_pos[(int)Ground_Pos_ID.Z_min];
            this.putObj.P_pos[(int)Ground_Pos_ID.Z_MintoMax] = factNow;
            this.BPOtoAllay_Z = factNow / DivideCount;
            // The same cells-per-unit factor along Z, stored in slot 1.
            putObj.SetedFact[1] = DivideCount / factNow;


            // The Y span scales the image in process3 and is serialized with the rest of P_pos.
            factNow = this.putObj.P_pos[(int)Ground_Pos_ID.Y_max] - this.putObj.P_pos[(int)Ground_Pos_ID.Y_min];
            this.putObj.P_pos[(int)Ground_Pos_ID.Y_MintoMax] = factNow;

            // Length of the two factors taken as a vector; for example, factors 3 and 4 give 5.
            putObj.SetedfactLength = new Vector2(putObj.SetedFact[0], putObj.SetedFact[1]).Length();

            // Must follow the span assignments above, since the bucket spacing is computed from
            // them.
            this.DivideTriangle();


            float prgx, prgz;
            // The segment runs from 100 below the lowest vertex to 100 above the highest, so it
            // crosses the height range of every triangle.
            float hvIni = this.putObj.P_pos[(int)Ground_Pos_ID.Y_max] + 100;
            float hv_Min = (this.putObj.P_pos[(int)Ground_Pos_ID.Y_min] - 100f);
            bool hitFlg;
            bool[][] allHitFlg = new bool[DivideCount][];

            Microsoft.Xna.Framework.Vector3 nowNormal;
            for (int zz = 0; zz < this.DivideCount; zz++)
            {
                this.putObj.HeightMap[zz] = new float[DivideCount];
                allHitFlg[zz] = new bool[DivideCount];
                // Samples at cell centres: with Z_min at -100 and a cell depth of 0.390625, row 0
                // is sampled at -99.8046875.
                prgz = this.putObj.P_pos[(int)Ground_Pos_ID.Z_min] + this.BPOtoAllay_Z * zz + (this.BPOtoAllay_Z * 0.5f);
                for (int xx = 0; xx < this.DivideCount; xx++)
                {
                    prgx = this.putObj.P_pos[(int)Ground_Pos_ID.X_min] + this.BPOtoAllay_X * xx + (this.BPOtoAllay_X * 0.5f);
                    // On a miss getHeight returns Y_min and sets hitFlg to false, so unhit cells
                    // hold Y_min until they are filled.
                    this.putObj.HeightMap[zz][xx] = this.getHeight(prgx, hv_Min, hvIni, prgz, out hitFlg, out nowNormal);
                    nowNormal.Normalize();

                    allHitFlg[zz][xx] = hitFlg;
                }
            }
            pb_count = 0;
            // pb_count counts fill passes; one pass runs here.
            process_2_2(ref allHitFlg);
        }




        /// <summary>
        /// 欠けた情報の有効値をかきあつめる。
        /// </summary>
        private bool process_2_2(ref bool[][] allHitFlg)
        {
            int hitcount = 0;
            this.pb_count++;
            // Makes a single pass over interior cells only, so the outer ring keeps whatever
            // getHeight returned even on a miss. Cells filled earlier in the pass count as hits
            // for later neighbours, which makes the z-then-x scan order matter.
            for (int zz = 1; zz < DivideCount - 1; zz++)
            {
                for (int xx = 1; xx < DivideCount - 1; xx++)
                {
                    if (!allHitFlg[zz][xx])
                    {
                        //値を入れられなかった場合の対応
                        switch (this.UnHitfill)
                        {
                            // marge averages neighbours; every other mode writes a fixed value
                            // through SetReHitFlg_2.
                            case enHitFlg.marge:
                                SetReHitFlg_1(xx, zz, ref allHitFlg, ref hitcount);
                                break;
                            default:
                                SetReHitFlg_2(xx, zz, ref allHitFlg, ref hitcount);
                                break;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces a missed cell with the mean of its hit neighbours in the surrounding 3 by 3
        /// block, but only when more than six of them hit; otherwise it only increments distHit.
        /// </summary>
        private void SetReHitFlg_1(int x, int z, ref bool[][] allHitFlg, ref int distHit)
        {
            int hitcount = 0;
            int mxx, mnx, mxz, mnz;
            float vl = 0;
            // Upper bounds are exclusive and clipped to the grid; for the interior cells
            // process_2_2 passes in, all eight neighbours are checked.
            mxz = Math.Min(z + 2, DivideCount);
            mnz = Math.Max(z - 1, 0);

            mxx = Math.Min(x + 2, DivideCount);
            mnx = Math.Max(x - 1, 0);
            for (int zz = mnz; zz < mxz; zz++)
            {
                for (int xx = mnx; xx < mxx; xx++)
                {
                    if (xx != x || zz != z)
                    {
                        if (allHitFlg[zz][xx])
                        {
                            hitcount++;
                            vl += this.putObj.HeightMap[zz][xx];
                        }
                    }
                }
            }
            // Needs at least seven of eight neighbours; for example, seven hits summing to 70 give
            // a height of 10.
            if (hitcount > 6)
            {
                this.putObj.HeightMap[z][x] = vl / hitcount;
                // Marking the cell as hit lets later cells in the same pass use it.
                allHitFlg[z][x] = true;
            }
            else
            {
                distHit++;
            }
        }



        /// <summary>
        /// Writes a fixed fill value chosen by mode and marks the cell as hit; for marge the cell
        /// stays at Y_min and unmarked.
        /// </summary>
        private void SetReHitFlg_2(int x, int z, ref bool[][] allHitFlg, ref int distHit)
        {

            switch (this.UnHitfill)
            {
                case enHitFlg.maxvalue:

                    this.putObj.HeightMap[z][x] = 1000000f;
                    allHitFlg[z][x] = true;
                    break;
                case enHitFlg.minvalue:

                    this.putObj.HeightMap[z][x] = -1000000f;
                    allHitFlg[z][x] = true;
                    break;

                case enHitFlg.maxhit:
                    // maxhit uses the highest vertex Y of the whole model.
                    this.putObj.HeightMap[z][x] = this.putObj.P_pos[(int)Ground_Pos_ID.Y_max];
                    allHitFlg[z][x] = true;
                    break;
                case enHitFlg.marge:
                default:
                    break;
            }
        }





        /// <summary>
        /// PB 総数
        /// </summary>
        private int pb_count;

        /// <summary>
        /// Writes the height map as a grayscale PNG with one pixel per cell, scaling heights from
        /// Y_min (black) to Y_max (white).
        /// </summary>
        private void process3(string FileName)
        {
            //経過画像の操作 
            string path = FileName + "_h.png";
            // The image is square with a side equal to the row count; the loops use Dividecount,
            // which equals it.
            using (Bitmap save = new Bitmap(putObj.HeightMap.Length, putObj.HeightMap.Length))
            {
                for (int zz = 0; zz < Dividecount; zz++)
                {
                    for (int xx = 0; xx < Dividecount; xx++)
                    {

                        // Example: with Y from 0 to 50, a height of 25 becomes 0.5, then gray
                        // level 127 after 127.5 is truncated.
                        float height1 = putObj.HeightMap[zz][xx];
                        //高さの最低値を引いておく
                        height1 -= putObj.P_pos[(int)Ground_Pos_ID.Y_min];
                        //0～255 に収める
                        double d1 = 0;
                        // A cell exactly at Y_min skips the division and stays black.
                        if (height1 != 0)
                        {
                            // A model with no height range makes this divide by zero; heights
                            // outside the range (the minvalue and maxvalue fills) end black or white.
                            d1 = (height1 / (putObj.P_pos[(int)Ground_Pos_ID.Y_MintoMax]));
                        }
                        byte d2 = (byte)(255 * Math.Clamp(d1, 0, 1));

                        // Both axes are mirrored, so cell [0][0] becomes the bottom-right pixel
                        // and the image is the grid turned 180 degrees.
                        save.SetPixel(putObj.HeightMap.Length - xx - 1, putObj.HeightMap.Length - zz - 1, System.Drawing.Color.FromArgb(255, d2, d2, d2));
                    }
                }
                save.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }



        /// <summary>
        /// Casts a vertical segment from y_s to y_e at (x, z) and returns the highest hit at or
        /// above Y_min; with no hit it returns Y_min.
        /// </summary>
        private float getHeight(float x, float y_s, float y_e, float z, out bool o_hitflg, out Microsoft.Xna.Framework.Vector3 nowNormal)
        {
            bool flg = false;
            // Starting the running maximum at Y_min makes Y_min the result on a miss; any hit
            // above it replaces it.
            float hBefore = putObj.P_pos[(int)Ground_Pos_ID.Y_min];
            Vector3 V_A = new Vector3(x, y_s, z);
            Vector3 V_B = new Vector3(x, y_e, z);
            // Vector3.Up is the normal reported when nothing is hit.
            nowNormal = Vector3.Up;
            Vector3 V_C, tg;


            // index holds the X node and index2 the Z node of the bucket searched first; both stay
            // 0 if no node matches, which centres the fallback search on [0][0].
            int index = 0;
            int index2 = 0;

            for (int j = 0; j < BpoLists.Length; j++)
            {
                float pZ = this.putObj.P_pos[(int)Ground_Pos_ID.Z_min] + j * divideFactZ;
                pZ = z - pZ;

                // Takes the first Z node within divideFactZ + BpoSegment2 of the point, then the
                // first X node within the same kind of reach, and tests only that one bucket
                // before both loops break.
                if (Math.Abs(pZ) < divideFactZ + BpoSegment2)
                {
                    index2 = j;
                    for (int i = 0; i < BpoLists.Length; i++)
                    {
                        float pX = this.putObj.P_pos[(int)Ground_Pos_ID.X_min] + i * divideFactX;
                        pX = x - pX;

                        if (Math.Abs(pX) < divideFactX + BpoSegment2)
                        {
                            index = i;
                            foreach (Triangle triangle in BpoLists[j][i])
                            {
                                bool flg2 = false;
                                V_C = Vector3.Zero;
                                tg = Vector3.Up;
                                // Judge_Line_Plane always overwrites tg but sets V_C only on a
                                // hit, so a miss leaves V_C at zero.
                                Judge_Line_Plane(ref V_A, ref V_B, triangle, ref tg, ref V_C, out flg2);
                                // Hits below the lowest vertex are thrown away; a hit on a floor at
                                // Y_min can come out a hair below it from rounding, so it is kept.
                                if (putObj.P_pos[(int)Ground_Pos_ID.Y_min] - 0.001f > V_C.Y)
                                {
                                    flg2 = false;
                                }
                                if (flg2)
                                {
                                    flg = true;
                                    // Keeps the highest hit and its normal, so where surfaces
                                    // overlap the topmost one wins.
                                    if (hBefore < V_C.Y)
                                    {
                                        hBefore = V_C.Y;
                                        nowNormal = tg;
                                    }
                                }
                            }
                            break;
                        }
                    }
                    break;
                }
            }


            // When the chosen bucket gave no hit, up to eight surrounding buckets are searched,
            // stopping after the first bucket that yields a hit.
            if (!flg)
            {
                bool flg2 = false;
                // minX and maxX bound the first (Z) index around index2, and minY and maxY bound
                // the X index around index; the upper bounds are exclusive.
                int maxX = Math.Min(index2 + 2, BpoLists.Length);
                int minX = Math.Max(index2 - 1, 0);

                int maxY = Math.Min(index + 2, BpoLists[0].Length);
                int minY = Math.Max(index - 1, 0);

                for (int i = minX; i < maxX; i++)
                {
                    for (int j = minY; j < maxY; j++)
                    {
                        if (j != index || i != index2)
                        {
                            foreach (Triangle triangle in BpoLists[i][j])
                            {

                                flg2 = false;
                                V_C = Vector3.Zero;
                                tg = Vector3.Up;
                                Judge_Line_Plane(ref V_A, ref V_B, triangle, ref tg, ref V_C, out flg2);
                                if (putObj.P_pos[(int)Ground_Pos_ID.Y_min] - 0.001f > V_C.Y)
                                {
                                    flg2 = false;
                                }

                                if (flg2)
                                {
                                    flg = true;
                                    if (hBefore < V_C.Y)
                                    {
                                        hBefore = V_C.Y;
                                        nowNormal = tg;
                                    }
                                }
                            }
                            if (flg) break;
                        }
                    }
                    if (flg) break;
                }
            }





            // Counts misses that lie off the minimum X and minimum Z lines.
            if (!flg && z != putObj.P_pos[(int)Ground_Pos_ID.Z_min] && x != putObj.P_pos[(int)Ground_Pos_ID.X_min])
            {
                missingCount++;
            }
            o_hitflg = flg;
            return hBefore;
        }



        private int missingCount;
        /// <summary>
        /// 線分と平面のあたり判定
        /// </summary>
        /// <param name="p">始点</param>
        /// <param name="q">終点</param>
        /// <param name="triangle">三角形</param>
        /// <param name="nowNormal">三角形平面の法線</param>
        /// <param name="refV">線分と三角形平面の衝突点</param>
        /// <param name="flg">当たっていれば true</param>
        private void Judge_Line_Plane(ref Vector3 p,
                                              ref Vector3 q,
                                              Triangle triangle,
                                              ref Vector3 nowNormal,
                                              ref Vector3 refV,
                                              out bool flg)
        {
            Vector3 S_pos;
            // The face normal comes from the two edges leaving vx[0]. Its direction follows the
            // corner order and its length is twice the triangle's area; it is not normalized.
            Vector3 CrossP = triangle.vx[1] - triangle.vx[0];
            Vector3 CrossN = triangle.vx[2] - triangle.vx[0];
            Vector3 Normal;
            Vector3.Cross(ref CrossP, ref CrossN, out Normal);
            nowNormal = Normal;
            // The reported normal has its Y flipped; the intersection math below uses the
            // unflipped Normal.
            nowNormal.Y = nowNormal.Y * -1;
            // 平面の法線Nを外積を使って求める

            // 始点からQまでのベクトル
            Vector3 QP = q - p;

            // 法線ベクトルを用いて内積計算(1)
            float t1 = ((Normal.X * (triangle.vx[0].X - p.X))) +
                       ((Normal.Y * (triangle.vx[0].Y - p.Y))) +
                       ((Normal.Z * (triangle.vx[0].Z - p.Z)));

            //内積計算(2)
            float t2 = Vector3.Dot(Normal, QP);

            //三角形と線分の法線ベクトルに対する位置関係を調べる
            if (t2 == 0)
            {
                // t2 is zero when the segment runs parallel to the plane; for the vertical
                // segments from getHeight that means a wall with Normal.Y of zero, or a degenerate
                // triangle.
                flg = false; //"このあとのt値の計算で０除算を起こすので直ちに抜けちゃう");
                return;
            }



            // Example: p at y -10, q at y 10 and a flat triangle at y 0 with Normal (0,n,0) give
            // t1 = 10n and t2 = 20n, so t = 0.5, the midpoint at y 0.
            float t = t1 / t2;


            //線分上の距離外なら
            if (t < 0 || t > 1)
            {
                {
                    flg = false; //"当たってないより外にいる");
                    return;
                }
            }


            //当たってるからその場所を求める
            S_pos =p + t * QP;

            // 三角形の3つの頂点の中で
            // 当たった点が同じ側にいるかどうかを外積を使って調べる            
            for (int i = 0; i < 3; i++)
            {
                // For each edge in turn (0 to 1, 1 to 2, 2 to 0), the cross product of the edge
                // with the vector to the hit point points along the face normal when the point is
                // on the inner side of that edge.
                Vector3 C1 = (triangle.vx[(i + 1 == 3 ? 0 : i + 1)] - triangle.vx[i]); // 三角形の1頂点から次の頂点へのベクトル                
                CrossP = C1;
                CrossN = (S_pos - triangle.vx[i]); // 三角形の頂点から交点までのベクトル
                          
                Vector3 C2 ;
                Vector3.Cross(ref CrossP, ref CrossN, out C2);

                C2.X = C2.X * Normal.X;
                C2.Y = C2.Y * Normal.Y;
                C2.Z = C2.Z * Normal.Z;

                // Multiplying componentwise by Normal turns a component negative where it points
                // against the normal; the 0.0001 tolerance lets points on an edge count as inside.
                if (C2.X< -0.0001 || C2.Y <-0.0001 || C2.Z < -0.0001)
                {
                    flg = false; // "どっか違う方向に向いてるやつがいるので最初の当たり判定部分まで戻る");
                    return;
                }
            }

            // refV is written only on a hit; otherwise callers keep their own initial value.
            refV = S_pos; //当たっていると判定

            flg = true; //"当たったのでtrueで帰る");
            return;
        }
    }
}
