using System;
using System.Buffers.Binary;

namespace CodeMeter.Managing
{
  // writes values into byte buffers, little-endian, and moves the index past them
  //
  internal static class Serializer
  {
    public static void Write(uint value, byte[] buffer, ref int index)
    {
      BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(index), value);
      index += 4;
    }

    public static void Write(ushort value, byte[] buffer, ref int index)
    {
      BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(index), value);
      index += 2;
    }

    // the first count characters, one byte each
    public static void Write(string value, byte[] buffer, ref int index, int count)
    {
      for (int i = 0; i < count; i++)
        buffer[index++] = (byte)value[i];
    }
  }
}
