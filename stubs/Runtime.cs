// Stand-in for the license runtime API, which is not on this machine: written from the library's calls,
// with only the members it uses. It keeps the local carrier's data in memory and does the carrier's
// work for real (lookups, programming, SHA-256 digests, AES with the carrier's secret). Its license
// server always refuses: Access never grants a license.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace CodeMeter
{
  public enum CmGetInfoOption
  {
    CmBorrowClient, CmBorrowData, System, BoxInfo, EntryInfo, CmBorrowItems, InternalEntryInfo
  }

  public enum CmAccessOption { LocalLan }

  public enum CmCryptOption { DirectEncryption }

  public enum GlobalProgrammingOption { }

  public enum ErrorCodes2
  {
    // the entry is missing or holds nothing under the asked option
    NoSuchInfo = 1,
    // the license server refused the access
    AccessRefused = 2,
    BorrowLicenseIsEnabled = 227
  }

  public interface ICmGetSet
  {
    byte[] Get();
  }

  // an open entry on a carrier with the carrier's data
  public class HCMSysEntry
  {
    private static uint lastHandle;

    public uint handle = ++lastHandle;
    // the info objects that GetInfo hands out
    public readonly Dictionary<CmGetInfoOption, object> Info = new Dictionary<CmGetInfoOption, object>();
    // what Program wrote, by option
    public readonly Dictionary<GlobalProgrammingOption, byte[]> Programmed =
      new Dictionary<GlobalProgrammingOption, byte[]>();
    public byte[] Secret = RandomNumberGenerator.GetBytes(16);
  }

  public class Api
  {
    private ErrorCodes2 lastError;

    public ErrorCodes2 GetLastError()
    {
      return lastError;
    }

    public void SetLastError(ErrorCodes2 error)
    {
      lastError = error;
    }

    public object GetInfo(HCMSysEntry entry, CmGetInfoOption option)
    {
      object cInfo = null;
      if (entry == null || !entry.Info.TryGetValue(option, out cInfo) || cInfo == null)
        lastError = ErrorCodes2.NoSuchInfo;
      return cInfo;
    }

    // the license server: it refuses every access
    public HCMSysEntry Access(CmAccessOption option, CmAccess2 access)
    {
      lastError = ErrorCodes2.AccessRefused;
      return null;
    }

    public bool Program(HCMSysEntry entry, GlobalProgrammingOption option, byte[] data, out byte[] response)
    {
      response = new byte[0];
      if (entry == null)
      {
        lastError = ErrorCodes2.NoSuchInfo;
        return false;
      }
      entry.Programmed[option] = (byte[])data.Clone();
      return true;
    }

    public void Release(HCMSysEntry entry)
    {
      entry.handle = 0u;
    }

    public bool GetEnablingData(HCMSysEntry entry, CmEnablingAppContext context, out byte[] data, uint size)
    {
      data = null;
      if (entry == null)
      {
        lastError = ErrorCodes2.NoSuchInfo;
        return false;
      }
      data = (byte[])entry.Secret.Clone();
      return true;
    }

    public void ComputeDigest(byte[] data, out byte[] digest)
    {
      digest = SHA256.HashData(data);
    }

    // encrypts length bytes from offset in place with the carrier's secret; 0 on failure
    public int Crypt(HCMSysEntry entry, CmCryptOption option, CmCrypt crypt, byte[] data, int offset, uint length)
    {
      if (entry == null)
      {
        lastError = ErrorCodes2.NoSuchInfo;
        return 0;
      }
      using (Aes cAes = Aes.Create())
      {
        cAes.Key = entry.Secret;
        Span<byte> cData = data.AsSpan(offset, (int)length);
        cAes.EncryptEcb(cData, cData, PaddingMode.None);
      }
      return (int)length;
    }

    public static int CmSetVersion(int major, int minor, int build)
    {
      return (major << 24) | (minor << 16) | build;
    }
  }

  public class CmAccess
  {
    public enum Option { BorrowAccess = 1, BorrowValidate = 2, BorrowRelease = 4 }
  }

  public class CmCredential
  {
    public uint MaxLifeTime;
  }

  public class CmAccess2
  {
    public CmAccess.Option Ctrl;
    public uint FirmCode;
    public uint ProductCode;
    public CmBorrowData Borrow;
    public CmCredential Credential = new CmCredential();
    public uint UsedRuntimeVersion;
    public string Servername;
    public ushort BoxMask;
    public uint SerialNumber;
  }

  public class CmBorrowClient
  {
    public uint FirmCode;
    public uint ProductCode;
    public string ServerName;
    public uint EnableBlock;
    public ushort ServerBoxMask;
    public uint ServerBoxSerial;
  }

  public class CmBorrowData
  {
    public uint Status;
    public uint FirmCode;
    public uint ProductCode;
    public uint FeatureMap;
  }

  public class CmBorrowItem
  {
    public uint FirmCode;
    public uint ProductCode;
    public uint FeatureMap;
    public uint CheckoutDuration;
  }

  public class CmSystem
  {
    public string ComputerName;
  }

  public class CmBoxInfo
  {
    public ushort BoxMask;
    public uint SerialNumber;
  }

  public class CmBoxEntry
  {
    public uint FirmCode;
    public uint ProductCode;
    public uint FeatureMap;
  }

  public class CmInternalEntryInfo
  {
    public uint FirmUpdateCounter;
  }

  public class CmTime
  {
    internal uint seconds;

    public void SetTime(uint value)
    {
      seconds = value;
    }
  }

  public class CmEnablingTimePin
  {
    public CmTime DisableTime = new CmTime();
    public string Text;
    public byte[] EnableAccessCode;
  }

  public class CmEnablingEnableBlockItem
  {
    public enum OptionList : byte { Enabled = 1, Disabled = 2 }

    public enum TypeList : byte { TimePin = 1 }

    public byte Index;
    public OptionList Option;
    public TypeList Type;
    public CmEnablingTimePin TimePin = new CmEnablingTimePin();
  }

  // Its bytes: 0 Ctrl, 1 EnableBlockIndex, 2-5 FirmUpdateCounter, 6 item Index, 7 item Option,
  // 8 item Type, 9-12 the pin's disable time; 13 to 48 are left zero for the caller.
  public class CmEnablingWriteUpdate
  {
    public enum Option : byte { }

    public byte EnableBlockIndex;
    public Option Ctrl;
    public uint FirmUpdateCounter;
    public CmEnablingEnableBlockItem EnableBlockItem = new CmEnablingEnableBlockItem();

    public int GetSize()
    {
      return 49;
    }

    public byte[] Get()
    {
      byte[] bsResult = new byte[GetSize()];
      bsResult[0] = (byte)Ctrl;
      bsResult[1] = EnableBlockIndex;
      BitConverter.TryWriteBytes(bsResult.AsSpan(2), FirmUpdateCounter);
      bsResult[6] = EnableBlockItem.Index;
      bsResult[7] = (byte)EnableBlockItem.Option;
      bsResult[8] = (byte)EnableBlockItem.Type;
      BitConverter.TryWriteBytes(bsResult.AsSpan(9), EnableBlockItem.TimePin.DisableTime.seconds);
      return bsResult;
    }

    public void Set(byte[] data)
    {
      Ctrl = (Option)data[0];
      EnableBlockIndex = data[1];
      FirmUpdateCounter = BitConverter.ToUInt32(data, 2);
      EnableBlockItem.Index = data[6];
      EnableBlockItem.Option = (CmEnablingEnableBlockItem.OptionList)data[7];
      EnableBlockItem.Type = (CmEnablingEnableBlockItem.TypeList)data[8];
      EnableBlockItem.TimePin.DisableTime.SetTime(BitConverter.ToUInt32(data, 9));
    }
  }

  public class CmEnablingAppContext
  {
  }

  public class CmBaseCrypt
  {
    public enum Option { }

    public Option Ctrl;
    public uint KeyExtType;
  }

  public class CmCrypt
  {
    public CmBaseCrypt BaseCrypt = new CmBaseCrypt();
  }
}
