/*
 * Loads a HeightMapSetter at run time by reading SetedFact, SetedfactLength, P_pos and HeightMap
 * in the order HeightMapSetterWriter writes them. The two orders must stay in step, and any
 * existing instance passed in is ignored.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Intermediate;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;


namespace GroundImporter
{
    public class HeightMapReader : ContentTypeReader<HeightMapSetter>
    {
        protected override HeightMapSetter Read(ContentReader input, HeightMapSetter existingInstance)
        {
            return new HeightMapSetter
            {
                SetedFact       = input.ReadObject<float[]>(),
                SetedfactLength = input.ReadObject<float>(),
                P_pos           = input.ReadObject<float[]>(),
                HeightMap       = input.ReadObject<float[][]>(),
            };
        }

    }
}
