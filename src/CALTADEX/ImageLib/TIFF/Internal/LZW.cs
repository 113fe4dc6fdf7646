/*
 * Read-only stream that decodes TIFF-style LZW data from another stream. Codes are read most
 * significant bit first. They start at 9 bits and widen as the table grows. Each code becomes
 * bytes pushed in reverse onto a stack, which DecompressByte pops one at a time. A clear code
 * resets the table, and the end code makes Read return a short count.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CALTADEX.ImageLib.TIFF.Internal
{
    internal class LZW : Stream
    {
        private readonly Stream stream;
        private bool endOfStream;
        private int oldCode;
        private byte character;

        private int codeLength;
        private int codeMask;

        private int nextCode;
        private bool firstByte;

        private const int clearCode = 0x100; /* 256 clears table */
        private const int endCode = 0x101; /* 257 terminates stream */
        /// <summary>
        /// Table codes start at 258, so entry k is stored at index k - 258.
        /// </summary>
        private const int firstCodeInTable = endCode + 1;
        private const int maximumCode = 4096;

        /* The algorithm used to decompress ignores early clear code.*/
        private const int tableSize = 3838;

        /// <summary>
        /// Pending input bits, kept left-aligned at bit 31; bitsInInputBuffer counts how many are
        /// valid.
        /// </summary>
        private uint inputBuffer;
        private int bitsInInputBuffer;

        public LZW(Stream stream)
        {
            if (!stream.CanRead)
                throw new InvalidOperationException("Stream cannot be read");
            this.stream = stream;
            // A stack of 4096 covers the longest string a 12-bit table can produce.
            decompressionStack = new Stack<byte>(maximumCode);
            decompressionTable = new DecompressionEntry[tableSize];
            ClearTable();
        }

        private void SetCodeLength(int newLength)
        {
            codeLength = newLength;
            codeMask = (1 << codeLength) - 1;
        }

        private readonly DecompressionEntry[] decompressionTable;
        private readonly Stack<byte> decompressionStack;

        private byte DecompressByte()
        {
            if (decompressionStack.Count == 0)
                FillDecompressionStack();
            return decompressionStack.Pop();
        }


        private void FillDecompressionStack()
        {
            int code = GetCodeFromCompressionStream();
            // The first code after a reset is a literal byte that adds no entry; it becomes the
            // previous code for the next string.
            if (firstByte)
            {
                oldCode = code;
                character = (byte)oldCode;
                firstByte = false;
                decompressionStack.Push(character);
            }
            else
            {
                // After decoding, the top of the stack is the string's first byte. The new entry
                // is the previous string plus that byte, stored as (byte, oldCode).
                DecompressCode(code);
                character = decompressionStack.Peek();
                AddCode(character, oldCode);
                oldCode = code;
            }
        }

        private int GetCodeFromCompressionStream()
        {
            if (endOfStream)
                throw new InvalidOperationException("IncompleteBlock");
            int code = GetCode();
            if (code == endCode)
            {
                endOfStream = true;
                throw new InvalidOperationException("IncompleteBlock");
            }
            // A clear code resets the table and code width, then the next code is read as a fresh
            // first code.
            if (code == clearCode)
            {
                ClearTable();
                return GetCodeFromCompressionStream();
            }
            return code;
        }

        private int GetCode()
        {
            // Each new byte goes just below the bits already held. Then the top codeLength bits
            // are taken. At 9 bits from empty, two bytes fill bits 31 to 16, nine are used and
            // seven stay.
            while (bitsInInputBuffer < codeLength)
            {
                inputBuffer |= GetByteFromCompressionStream() << (24 -
                   bitsInInputBuffer);
                bitsInInputBuffer += 8;
            }
            int result = (int)(inputBuffer >> (32 - codeLength) & (uint)
               codeMask);
            inputBuffer <<= codeLength;
            bitsInInputBuffer -= codeLength;
            return result;
        }

        private uint GetByteFromCompressionStream()
        {
            int data = stream.ReadByte();
            if (data < 0)
                throw new InvalidOperationException("IncompleteBlock");
            return Convert.ToUInt32(data);
        }

        private void ClearTable()
        {
            nextCode = firstCodeInTable;
            SetCodeLength(9);
            firstByte = true;
        }

        private void DecompressCode(int code)
        {
            if (code <= 0xFF)
                decompressionStack.Push((byte)code);
            else if (IsUnseen(code))
            {
                // A code equal to nextCode is not in the table yet. Its string is the previous
                // string plus that string's first byte, held in character; the byte is pushed
                // first so it comes out last.
                decompressionStack.Push(character);
                DecompressCodeLoop(oldCode);
            }
            else
                DecompressCodeLoop(code);
        }

        /// <summary>
        /// Follows an entry's chain back to a literal, pushing each byte. Popping then returns the
        /// string front to back.
        /// </summary>
        private void DecompressCodeLoop(int theCode)
        {
            while (theCode > 0xFF)
            {
                DecompressionEntry entry = decompressionTable[theCode -
                   firstCodeInTable];
                decompressionStack.Push(entry.Character);
                theCode = entry.Code;
            }
            decompressionStack.Push((byte)theCode);
        }

        private bool IsUnseen(int code)
        {
            return code == nextCode;
        }

        private void AddCode(byte entryCharacter, int entryCode)
        {
            int index = nextCode - firstCodeInTable;
            decompressionTable[index].Character = entryCharacter;
            decompressionTable[index].Code = entryCode;
            nextCode++;
            // With 9 bits codeMask is 511, so reaching code 511 switches to 10 bits one code
            // before 512.
            if (nextCode >= codeMask)
                SetCodeLength(codeLength + 1);
        }

        private struct DecompressionEntry
        {
            public byte Character;
            public int Code;
        }

        public override bool CanRead => stream.CanRead;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override void Flush()
        {
        }

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Fills the buffer byte by byte. When the end code arrives, endOfStream is set and the
        /// count decoded so far is returned; later calls return 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                try
                {
                    buffer[i + offset] = DecompressByte();
                }
                catch (InvalidOperationException)
                {
                    // Running out of input without an end code leaves endOfStream false, so that
                    // error is rethrown.
                    if (endOfStream)
                        return i;
                    else
                        throw;
                }
            }
            return count;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
