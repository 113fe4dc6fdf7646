/*
 * Loads FUJI .img raster files, each described by an .inf text header with the same base name.
 * readHeader checks the header's first line, and readFLAHeader reads the fixed sequence of lines
 * after it. The raw data is then read as 8-bit bytes, or as 16-bit samples in Motorola order. A
 * calibration chosen by the header kind is built from the data's actual minimum and maximum.
 * readSet reads a list of base names and joins the .img files it finds into a Compond.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using CALTADEX.ImageLib.TIFF.Internal;
using System.Linq;

namespace CALTADEX.ImageLib.FUJI
{
    public static class IO
    {
        public static async Task<IImage> readSet(string path)
        {
            var directory = System.IO.Path.GetDirectoryName(path);
            using var r = new StreamReader(path);
            var line = await r.ReadLineAsync();
            var imgs = new List<IImage>();
            while (line!=null)
            {
                // Each line is a base name in the list file's folder, so "scan1" looks for
                // "scan1.img". Names with no such file are skipped silently.
                var imgPath = Path.Combine(directory, $"{line}.img");
                if (System.IO.File.Exists(imgPath))
                {
                    var img = await read(imgPath);
                    img.page[0].name = Path.GetFileNameWithoutExtension(imgPath);
                    imgs.Add(img);
                }
                
                line = await r.ReadLineAsync();
            }
            return new Compond(imgs.ToArray());
        }
        public static async Task<IImage> read(string path)
        {
            // Swaps the extension for .inf, so "dir/a.img" reads its header from "dir/a.inf".
            var infPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)) + ".inf";
            using (var headerStream = new StreamReader(infPath))
            {
                var header = await readHeader(await headerStream.ReadLineAsync(), headerStream);
                header.maxValue = Math.Pow(2, header.bitsPerSample) - 1;

                using (var imageStream = System.IO.File.OpenRead(path))
                {
                    var pixelCount = (ulong)header.width * header.height;
                    // Only a bitsPerSample of exactly 8 is read as bytes; any other value is read
                    // as two bytes per sample.
                    var bytesPerSample = header.bitsPerSample == 8 ? 1UL : 2UL;
                    // Compares against the length divided by sample size, which avoids
                    // multiplying. For 1000 by 1000 16-bit data, a 1,999,999-byte file holds
                    // 999,999 samples and is rejected.
                    if (pixelCount > (ulong)imageStream.Length / bytesPerSample)
                        throw new InvalidDataException("Image dimensions exceed the image data");

                    if (header.bitsPerSample == 8)
                    {
                        var buffer = new byte[pixelCount];
                        await imageStream.ReadAsync(buffer, 0, buffer.Length);

                        header.calibration = fujiCalibration(header, buffer.Min(), buffer.Max());
                        // The calibrated value of the brightest grey level becomes the page's
                        // maxValue.
                        header.maxValue = header.calibration.max;
                        return new Fuji(header, buffer);

                    }
                    else
                    {
                        var image = new ushort[pixelCount];
                        
                        var buffer = new byte[pixelCount * 2];
                        await imageStream.ReadAsync(buffer, 0, buffer.Length);

                        // Each pair of bytes becomes one sample in Motorola order, starting at
                        // byte i * 2.
                        for (var i = 0; i < image.Length; i++)
                            image[i] = ByteOrdering.Motorola.ToUInt16(buffer, i * 2);

                        // Uses the real grey range of the data, so calibration min and max match
                        // the darkest and brightest pixels.
                        header.calibration = fujiCalibration(header, image.Min(), image.Max());
                        header.maxValue = header.calibration.max;
                        return new Fuji(header, image);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the calibration from the header kind string. readHeader accepts only these two
        /// kinds, so read never receives null.
        /// </summary>
        static ICalibration fujiCalibration(FujiHeader hdr, int min, int max)
        {
            if (hdr.header == "FLA_IMAGE_FILE")
                return new FujiLAUCalibration(hdr, min, max);
            if (hdr.header == "BAS_IMAGE_FILE")
                return new FujiPSLCalibration(hdr, min, max);
            return null;
        }

        /// <summary>
        /// Receives the first .inf line and rejects any kind other than the two handled by
        /// readFLAHeader.
        /// </summary>
        static async Task<FujiHeader> readHeader(string kind, StreamReader r)
        {
            switch (kind)
            {
                case "FLA_IMAGE_FILE":
                    return await readFLAHeader("FLA_IMAGE_FILE", r);

                case "BAS_IMAGE_FILE":
                    return await readFLAHeader("BAS_IMAGE_FILE", r);

                default:
                    throw new NotSupportedException("unsupported IMG type: " + kind);
            }
        }
        /// <summary>
        /// Both kinds share this line layout, read strictly in order. A missing or non-numeric line
        /// in a numeric slot makes XmlConvert throw.
        /// </summary>
        static async Task<FujiHeader> readFLAHeader(string kind, StreamReader r)
        {
            var h = new FujiHeader()
            {
                header = kind,
                name = await r.ReadLineAsync(),
            };

            await r.ReadLineAsync(); //Don't know what this is
            h.resolutionX = XmlConvert.ToUInt32(await r.ReadLineAsync());
            h.resolutionY = XmlConvert.ToUInt32(await r.ReadLineAsync());
            h.bitsPerSample = XmlConvert.ToUInt32(await r.ReadLineAsync());
            h.width = XmlConvert.ToUInt32(await r.ReadLineAsync());
            h.height = XmlConvert.ToUInt32(await r.ReadLineAsync());
            h.sensitivity = XmlConvert.ToUInt32(await r.ReadLineAsync());
            h.latitude = XmlConvert.ToUInt32(await r.ReadLineAsync());
            h.dateTime1 = await r.ReadLineAsync();
            h.dateTime2 = XmlConvert.ToUInt32(await r.ReadLineAsync());
            await r.ReadLineAsync();  //Don't know what this is
            h.readerType = await r.ReadLineAsync();
            h.comment = await r.ReadLineAsync();
            h.filter = await r.ReadLineAsync();
            h.wavelength = await r.ReadLineAsync();

            // Everything after the fixed lines is kept raw; FujiHeader.metadata later splits it
            // into key=value pairs.
            h.trailingLines = r.ReadToEnd();
            return h;
        }
    }
}
