/*
 * Declares an internal contract for reading integer and char values from a byte array at a given
 * offset, and for writing 16- and 32-bit integers into a caller-supplied array.
 */
namespace CALTADEX.ImageLib.TIFF.Internal
{
internal interface IByteConversion
{
  uint ToUInt32(byte[] chunk, int offset);

  int ToInt32(byte[] chunk, int offset);

  short ToInt16(byte[] chunk, int offset);

  ushort ToUInt16(byte[] chunk, int offset);

  byte ToByte(byte[] chunk, int offset);

  sbyte ToSByte(byte[] chunk, int offset);

  char ToChar(byte[] chunk, int offset);

  void ToBytes(int value, byte[] result);

  void ToBytes(uint value, byte[] result);

  void ToBytes(short value, byte[] result);

  void ToBytes(ushort value, byte[] result);

  /// <summary>
  /// These members narrow a single uint to a byte, 16-bit or 32-bit result, taken from its leading
  /// bytes.
  /// </summary>
  byte LeadingBytesToByte(uint value);

  sbyte LeadingBytesToSByte(uint value);

  short LeadingBytesToInt16(uint value);

  ushort LeadingBytesToUInt16(uint value);

  int LeadingBytesToInt32(uint value);

  uint LeadingBytesToUInt32(uint value);
}
}
