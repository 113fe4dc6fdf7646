/*
 * Saves channels as one TIFF per channel beside a .ds index file that lists them, in the form the
 * loader reads back.
 */
namespace CALTADEX.UIKit
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using CALTADEX;
    using CALTADEX.ImageKit;
    using CALTADEX.ImageKit.Internal;

    public static class MultiplexedImageWriter
    {
        public static bool Write(MultiplexedImageComponent[] imageChannels, string dest, bool overwrite)
        {
            var destdir = Path.GetDirectoryName(dest);
            var baseFilename = Path.GetFileNameWithoutExtension(dest);
            var noname = 1;
            // ToArray fixes the names once, and only unnamed channels take the counter. Example:
            // dest "set.ds" with names "DAPI", null, null gives set_DAPI.tif, set_1.tif and
            // set_2.tif.
            var fileNames = imageChannels.Select(c => new { channel = c, filename = string.Format("{0}_{1}.tif", baseFilename, c.name ?? (noname++).ToString()) }).ToArray();
            foreach (var ch in fileNames)
            {
                var existing = Path.Combine(destdir, ch.filename);
                // With overwrite false, the first existing channel file returns false before
                // anything is deleted or written. The flag does not cover dest itself, which
                // StreamWriter replaces.
                if (File.Exists(existing))
                {
                    if (overwrite)
                    {
                        File.Delete(existing);
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            using (var f = new StreamWriter(dest))
            {
                f.WriteLine("[MD_FILE]");
                f.WriteLine("MDDSFILE=1");
                f.WriteLine("[DATASET]");
                f.WriteLine("DSFILETYPE=575");
                f.WriteLine("DS_UNSEP_CHANNEL_COUNT={0}", imageChannels.Length);
                // The counter is reused to number the index lines from 1 in channel order.
                noname = 1;
                foreach (var ch in fileNames)
                {
                    f.WriteLine("UNSEP_CHANNEL{0}={1}", noname++, ch.filename);
                }
            }
            foreach (var ch in fileNames)
            {
                var filename = Path.Combine(destdir, ch.filename);
                // Removes the tag from the channel's own image in memory, so the caller's image
                // loses it too.
                if (ch.channel.imageMemory.Tags.Contains(CustomTags.ResolutionUnit))
                {
                    ch.channel.imageMemory.Tags.Remove(CustomTags.ResolutionUnit);
                }
                ImageIO.write(ch.channel.imageMemory, filename);
            }
            return true;
        }
    }
}
