/*
 * Gives the byte size of a single value of each TIFF field type. A rational is two 4-byte
 * integers, hence 8, and any type not listed gives 0.
 */
namespace CALTADEX.ImageLib.TIFF
{
    public static class TiffTypeSize
    {
        public static int forType(TiffType t)
        {
            switch (t)
            {
                case TiffType.ascii: return 1;
                case TiffType.@byte: return 1;
                case TiffType.dword: return 4;
                case TiffType.rational: return 8;
                case TiffType.word: return 2;
                case TiffType.undefine: return 1;
                default: return 0;
            }
        }
    }
    }
