/*
 * Builds one composite image from a text descriptor. Each line that begins with UNSEP_CHANNEL or
 * SEP_CHANNEL names a TIFF file, found relative to the descriptor's folder. That file is loaded
 * through TIFF.IO.read and named after its file. The images are collected in file order into a
 * Compond. Every other line is ignored.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CALTADEX.ImageLib.TIFF;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.ImageLib.DS
{

    public static class IO
    {
        public static async Task<Compond> read(string dspath)
        {
            using (var reader = new StreamReader(dspath))
            {
                var l = await reader.ReadLineAsync();

                var images = new List<IImage>();
                while (l != null)
                {
                    if (l.StartsWith("UNSEP_CHANNEL") || l.StartsWith("SEP_CHANNEL"))
                    {
                        // Takes the text between the first and second '=' and trims it, so
                        // "SEP_CHANNEL = a.tif" gives "a.tif". A line with no '=' gives null and
                        // loads nothing.
                        var fname = l.Split("=")?.ElementAtOrDefault(1)?.Trim();
                        if (fname != null)
                        {

                            var path = Path.Combine(Path.GetDirectoryName(dspath), fname);

                            var nextimage = await TIFF.IO.read(path);
                            var n = Path.GetFileNameWithoutExtension(path);
                            if (nextimage.page.Length > 1)
                                throw new NotSupportedException("TIFF files composed into DS must be single page");
                            // The page takes the file name without extension, so channels read
                            // from the same descriptor can be told apart.
                            nextimage.page[0].name = n;
                            images.Add(nextimage);

                        }
                    }

                    l = await reader.ReadLineAsync();

                }

                return new Compond(images.ToArray());

            }
        }
    }
}
