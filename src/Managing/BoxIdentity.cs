using System;

namespace CodeMeter.Managing
{
  // identity of a license carrier: box mask, serial number and name
  //
  internal class BoxIdentity : ICmGetSet
  {
    public ushort BoxMask;
    public uint SerialNumber;
    public byte[] Name = new byte[128];

    byte[] ICmGetSet.Get()
    {
      byte[] bsResult = new byte[2 + 4 + Name.Length];
      int index = 0;
      Serializer.Write(BoxMask, bsResult, ref index);
      Serializer.Write(SerialNumber, bsResult, ref index);
      Array.Copy(Name, 0, bsResult, index, Name.Length);
      return bsResult;
    }
  }
}
