/*
 * Checks a streaming TIFF against a keyed SHA-256 MAC kept in the last 32 bytes of its own file.
 * verify runs only when the first page carries the MimeraHash tag. It opens the file through
 * EmbeddedHashStream, which passes every byte to the HMAC but zeroes the trailing 32 bytes while
 * copying them aside, so the MAC covers the file with its stored hash blanked. Once the HMAC has
 * read the stream to its end, the captured bytes are compared with the computed MAC.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.TIFF;

namespace CALTADEX.ImageLib.Mimera {
    public static class MimeraHash {

        /// <summary>
        /// NotApplicable covers both images that are not StreamingTiff and files whose first page
        /// lacks the hash tag; verify never returns None.
        /// </summary>
        public enum Verification { None, Verified, NotVerified, NotApplicable };

        public static Verification verify(IImage img) {
            if (!(img is StreamingTiff))
                return Verification.NotApplicable;
            var tiff = img as StreamingTiff;
            var p = tiff.page[0] as TiffPage;
            var h = p.tags.FirstOrDefault(t => t.id == (uint)TagID.MimeraHash);
            if (h == null)
                return Verification.NotApplicable;
            var key = Encoding.ASCII.GetBytes("HMAC_KEY_PLACEHOLDER");
            using (var hmac = new HMACSHA256(key))
            using (var s = new EmbeddedHashStream(File.OpenRead(tiff.path))) {
                var computed = hmac.ComputeHash(s);
                // storedHash is filled only as ComputeHash reads through the tail, so it has to be
                // read after the hash is computed.
                var stored = s.storedHash;
                var passed = computed.Length == stored.Length
                    && computed.Zip(stored, (i, j) => i == j).All(x => x);
                return passed ? Verification.Verified : Verification.NotVerified;
            }
        }

        private class EmbeddedHashStream : Stream {
            private readonly Stream s;
            private readonly long storedHashPos;
            public EmbeddedHashStream(Stream baseStream) {
                s = baseStream;
                storedHashPos = baseStream.Length - 32;
                storedHash = new byte[32];
            }
            public byte[] storedHash { get; private set;}

            protected override void Dispose(bool disposing) {
                if (disposing)
                    s.Dispose();
                base.Dispose(disposing);
            }

            public override int Read(byte[] buffer, int offset, int count) {
                if (count < 1)
                    return 0;
                var p = s.Position;
                var r = s.Read(buffer, offset, count);
                // e is how far this read began past the start of the stored hash. Example: a
                // length of 100 gives storedHashPos 68; a read at position 64 that returns 36
                // bytes has e = -4, so buffer[4..35] is copied to storedHash[0..31] and zeroed.
                var e = p - storedHashPos;
                if (p + r > storedHashPos) {
                    var os = Math.Max(0, -e);
                    var ot = Math.Max(0, e);
                    for (var i = os; i < r; ++i) {
                        storedHash[ot++] = buffer[i];
                        buffer[i] = 0;
                    }
                }
                return r;
            }

            public override bool CanRead => s.CanRead;

            public override bool CanSeek => s.CanSeek;

            public override bool CanWrite => s.CanWrite;

            public override long Length => s.Length;

            public override long Position {
                get => s.Position;
                set => s.Position = value;
            }

            public override void Flush() {
                s.Flush();
            }

            public override long Seek(long offset, SeekOrigin origin) {
                return s.Seek(offset, origin);
            }

            public override void SetLength(long value) {
                s.SetLength(value);
            }

            public override void Write(byte[] buffer, int offset, int count) {
                s.Write(buffer, offset, count);
            }
        }
    }
}
