/*
 * Empty IEND chunk whose introduction declares zero data bytes; its body reads and writes nothing.
 */
using System.IO;

namespace CALTADEX.ImageLib.PNG.Internal
{
    class EndChunk : Chunk
    {
        public const string Name = "IEND";

        public override void Read(Stream input)
        {
        }

        public override void Write(Stream output)
        {
        }

        public override ChunkIntro Introduction => new ChunkIntro(Name, 0);
    }
}
