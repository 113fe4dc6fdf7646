/*
 * Writes or checks the fixed eight-byte signature that opens a PNG stream.
 */
using System;
using System.IO;

namespace CALTADEX.ImageLib.PNG.Internal
{
    abstract internal class Signature
    {
        static readonly byte[] signatureBytes =
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static void Write(Stream stream)
        => stream.Write(signatureBytes, 0, signatureBytes.Length);

        public static void Read(Stream stream)
        {
            var bytes = new byte[signatureBytes.Length];
            // A single Read call must deliver all eight bytes, and each byte must match, or an
            // exception is thrown.
            int n = stream.Read(bytes, 0, bytes.Length);
            if (n != signatureBytes.Length)
                throw new ApplicationException("MissingSignature");
            for (var i = 0; i < n;i++)
            {
                if(bytes[i] !=  signatureBytes[i])
                    throw new ApplicationException("InvalidSignature");
            }
        }
    }
}
