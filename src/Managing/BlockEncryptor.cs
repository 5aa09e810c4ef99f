using System;
using System.Security.Cryptography;

namespace CodeMeter.Managing
{
  // AES-128 over whole 16 byte blocks, in place
  //
  internal class BlockEncryptor
  {
    private readonly Aes aes = Aes.Create();

    public void SetKey(byte[] key)
    {
      aes.Key = key;
    }

    public void Encrypt(byte[] buffer, int offset, ref uint size)
    {
      // a partial block at the end stays plain
      size -= size % 16u;
      Span<byte> cBlocks = buffer.AsSpan(offset, (int)size);
      aes.EncryptEcb(cBlocks, cBlocks, PaddingMode.None);
    }
  }
}
