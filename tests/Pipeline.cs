using System;
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using MonoGame.Framework.Content.Pipeline.Builder;
using Xunit;

// One build at a time, as mgcb runs them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the processors as mgcb does: a PipelineManager that has loaded GroundImporter.dll and
    /// BoneReadPipe2.dll, in a new folder a test, so that _h.png and _Bones land there.
    /// </summary>
    public sealed class Pipeline
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);

        public readonly string Folder = Directory.CreateTempSubdirectory("pipeline").FullName;
        readonly PipelineManager manager;

        public Pipeline()
        {
            manager = new PipelineManager(Folder, Path.Combine(Folder, "bin"), Path.Combine(Folder, "obj"))
            {
                Platform = TargetPlatform.DesktopGL
            };
            manager.AddAssembly(typeof(GroundImporter.GroundImporter).Assembly.Location);
            manager.AddAssembly(typeof(BoneReadPipe2.J_AnimeProcessor).Assembly.Location);
        }

        static string FindRoot(string dir)
        {
            while (!Directory.Exists(Path.Combine(dir, ".config"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>Copies a file of example/ here, or writes the given text under that name.</summary>
        public string Source(string name, string text = null)
        {
            string path = Path.Combine(Folder, name);
            if (text == null) File.Copy(Path.Combine(Root, "example", name), path);
            else File.WriteAllText(path, text);
            return path;
        }

        static OpaqueDataDictionary Parameters(string[] parameters)
        {
            OpaqueDataDictionary dictionary = new OpaqueDataDictionary();
            for (int i = 0; i < parameters.Length; i += 2) dictionary.Add(parameters[i], parameters[i + 1]);
            return dictionary;
        }

        /// <summary>Imports with FbxImporter and runs the processor; parameters go name, value.</summary>
        public ModelContent Process(string source, string processor, params string[] parameters)
        {
            return (ModelContent)manager.ProcessContent(new PipelineBuildEvent
            {
                SourceFile = source, Importer = "FbxImporter", Processor = processor,
                Parameters = Parameters(parameters)
            });
        }

        /// <summary>Builds the .xnb as mgcb does and gives its bytes.</summary>
        public byte[] Build(string source, string processor, params string[] parameters)
        {
            string xnb = Path.Combine(Folder, "bin", Path.GetFileNameWithoutExtension(source) + ".xnb");
            manager.BuildContent(source, xnb, "FbxImporter", processor, Parameters(parameters));
            return File.ReadAllBytes(xnb);
        }
    }
}
