/*
 * Base for PNG chunks that read or write their body and supply the ChunkIntro that precedes it.
 */
using System.IO;

namespace CALTADEX.ImageLib.PNG.Internal
{
    abstract class Chunk
    {
        public abstract void Read(Stream input);
        public abstract void Write(Stream output);
        public abstract ChunkIntro Introduction { get; }
    }
}
