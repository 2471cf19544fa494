/*
 * Serializes the HeightMapSetter held in the model's Tag into the built content and tells the
 * runtime which type and reader to use. The four fields are written in the order HeightMapReader
 * reads them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
namespace GroundImporter
{
    [ContentTypeWriter]
    public class HeightMapSetterWriter : ContentTypeWriter<HeightMapSetter>
    {

        protected override void Write(ContentWriter output, HeightMapSetter tagObj)
        {
            output.WriteObject(tagObj.SetedFact);
            output.WriteObject(tagObj.SetedfactLength);
            output.WriteObject(tagObj.P_pos);
            output.WriteObject(tagObj.HeightMap);
        }

        public override string GetRuntimeType(TargetPlatform targetPlatform)
        {
            // Names the runtime type by its assembly-qualified string, so the type must exist
            // under this name in an assembly named GroundImporter.
            return "GroundImporter.HeightMapSetter, GroundImporter";
        }

        public override string GetRuntimeReader(TargetPlatform targetPlatform)
        {
            if (targetPlatform == TargetPlatform.Windows)
            {
                // For a Windows target the reader is HeightMapReader itself.
                return typeof(HeightMapReader).AssemblyQualifiedName;
            }
            else
            {
                // Other targets get this fixed name, so loading there needs a reader type and
                // assembly with exactly these names.
                return "JunkType.HeightMapReader, JunkType";
            }
        }
    }
}
