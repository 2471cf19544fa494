/*
 * Serializes J_AnimeData into compiled content by writing its three arrays, and names the runtime
 * type and reader the game loads them with.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace BoneReadPipe2
{
    [ContentTypeWriter]
    public class J_AnimeDataWriter : ContentTypeWriter<J_AnimeData>
    {
        protected override void Write(ContentWriter output, J_AnimeData tagObj)
        {

            // The reader reads these back in exactly this order, so reordering these writes breaks
            // loading.
            output.WriteObject(tagObj.InverseBindPose);
            output.WriteObject(tagObj.BoneIndex_Pearent);
            output.WriteObject(tagObj.MotionFrames);
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            return typeof(J_AnimeData).AssemblyQualifiedName;
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            return "JunkType.J_AnimeReader, JunkType";
        }
    }
}
