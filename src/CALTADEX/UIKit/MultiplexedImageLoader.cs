/*
 * Builds a MultiplexedImage from either a single image file or a .ds dataset that lists several
 * channel images. DSFileReader pulls the channel file paths from the dataset text. Each file
 * becomes one active component, with automatic levels from HistogramAnalysis and a name taken from
 * its file name.
 */
namespace CALTADEX.UIKit
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using CALTADEX;
    using CALTADEX.ImageKit;

    public static class DSFileReader
    {
        /// <summary>
        /// Every line is lowercased before matching, so the returned file names are lowercase too.
        /// A line counts when it starts with "unsep_channel", which matches the UNSEP_CHANNEL1=
        /// lines that MultiplexedImageWriter writes but not DS_UNSEP_CHANNEL_COUNT.
        /// </summary>
        public static string[] imageFiles(string dsFile)
        {
            byte[] data = File.ReadAllBytes(dsFile);
            var path = Path.GetDirectoryName(dsFile);
            var stream = new StreamReader(new MemoryStream(data));
            var files = new List<string>();
            while (!stream.EndOfStream)
            {
                var line = stream.ReadLine().ToLower();
                if (line != null && line.StartsWith("unsep_channel"))
                {
                    var split = line.Split(new char[] { '=' });
                    // The file name is the text after the last '=', resolved against the dataset's
                    // own directory.
                    var filename = split.LastOrDefault();
                    if (dsFile != null)
                    {
                        files.Add(Path.Combine(path, filename));
                    }
                }
            }
            return files.ToArray();
        }
    }

    public static class MultiplexedImageLoader
    {
        public static readonly Colori[] defCols = new Colori[]{ Coloris.red, Coloris.green, Coloris.cyan };
        public static MultiplexedImage loadDS(string filename)
        {
            var imageFiles = DSFileReader.imageFiles(filename);
            // A dataset with no channel lines yields an empty MultiplexedImage rather than an
            // error.
            if (imageFiles.Length == 0)
            {
                return new MultiplexedImage();
            }
            return multiplexImageWithFiles(imageFiles);
        }
        public static MultiplexedImage load(string filename)
        {
            // The extension test ignores case; anything other than .ds is read by ImageIO as one
            // image.
            var ext = Path.GetExtension(filename).ToLower();
            if (ext == ".ds")
            {
                return loadDS(filename);
            }
            var mem = ImageIO.read(filename);
            return new MultiplexedImage
            {
                components = new MultiplexedImageComponent[]
                {
                    new MultiplexedImageComponent()
                    {
                        imageComponent = new imageComponent_t()
                        {
                            imageMemory = mem,
                            colorSpectrum = colorSpectrum_t.def,
                            range = HistogramAnalysis.autoLevels(mem),
                            name = Path.GetFileNameWithoutExtension(filename)
                        },
                        active = true
                    }
                }
            };
        }
        public static MultiplexedImage multiplexImageWithFiles(IEnumerable<string> filenames)
        {
            return new MultiplexedImage
            {
                components = filenames.Select(f => new { img = ImageIO.read(f), name = Path.GetFileNameWithoutExtension(f) }).Select((mem, i) => new MultiplexedImageComponent()
                {
                    imageComponent = new imageComponent_t()
                    {
                        imageMemory = mem.img,
                        colorSpectrum = colorSpectrum_t.simple(defCols[i % 3]),
                        range = HistogramAnalysis.autoLevels(mem.img),
                        name = mem.name
                    },
                    active = true
                }).ToArray()
            };
        }
        public static string FilenameFilterForSupportedImageTypes()
        {
            // Appends ";*.ds" to the end of the filter string ImageIO supplies.
            return ImageIO.filenameFilterForSupportedImageTypes + ";*.ds";
        }
    }
}
