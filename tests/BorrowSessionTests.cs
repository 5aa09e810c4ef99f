/*
 * Unit tests for the borrow session and the session cache, run against an in-memory runtime whose
 * license server refuses every access. The public jobs are judged by the code and last error they
 * end with. A Session subclass reaches the protected steps that lie past the server check:
 * checkout duration, borrow data encryption and enable block writing. Each test builds its own
 * carrier with Carrier and reads results back from the entry's Info and Programmed dictionaries.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using CodeMeter;
using Xunit;

namespace Tests
{
  public class BorrowSessionTests
  {
    // reaches the protected steps behind the license server's check
    private class Session : LicenseAccess.BorrowSession
    {
      public Session(Api api, HCMSysEntry entry, string serverName = null) : base(api, entry, serverName)
      {
      }

      /// <summary>
      /// The asserts below expect the item's limit capped by maxDuration, with 0 taking the limit
      /// as it is.
      /// </summary>
      public uint Duration(HCMSysEntry entry, uint maxDuration) => FindCheckoutDuration(entry, maxDuration);

      /// <summary>
      /// The fixed arguments 10, 20, 10, 20, 1 and 3 are the same values that
      /// BorrowDataSecretIsBoundToTheCarrierData packs by hand.
      /// </summary>
      public int Encrypt(HCMSysEntry entry, uint serialNumber, byte[] result) =>
        EncryptBorrowData(entry, 10, 20, 10, 20, 1, 3, serialNumber, result);

      /// <summary>
      /// Index 4 matches the EnableBlock that Carrier sets, and the enable block test asserts it
      /// back.
      /// </summary>
      public int Write(bool enable, byte[] key, uint duration) => WriteEnableBlock(enable, 4, key, duration);
    }

    private class Cache : LicenseAccess.SessionCache
    {
      public Hashtable Entries => entries;
    }

    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with a fresh last
    /// error.
    /// </summary>
    private readonly Api api = new Api();

    // a carrier entry loaded as the example loads it
    private static HCMSysEntry Carrier(uint status)
    {
      HCMSysEntry cEntry = new HCMSysEntry();
      cEntry.Info[CmGetInfoOption.CmBorrowClient] = new CmBorrowClient
      {
        FirmCode = 10, ProductCode = 20, ServerName = "localhost", EnableBlock = 4
      };
      cEntry.Info[CmGetInfoOption.CmBorrowData] = new CmBorrowData
      {
        Status = status, FirmCode = 10, ProductCode = 20, FeatureMap = 1
      };
      return cEntry;
    }

    private static int Run(LicenseAccess.BorrowSession session, string job) =>
      job == "borrow" ? session.BorrowLicense(60) : job == "return" ? session.ReturnBorrow() : session.ValidateBorrow();

    [Theory]
    [InlineData("borrow")]
    [InlineData("return")]
    [InlineData("validate")]
    public void EachJobEndsWithTheServersRefusal(string job)
    {
      using (LicenseAccess.BorrowSession cSession = new LicenseAccess.BorrowSession(api, Carrier(1), null))
        Assert.Equal((int)ErrorCodes2.AccessRefused, Run(cSession, job));
      // This is checked after the using block ends, so disposing the session must leave the
      // refusal as the last error.
      Assert.Equal(ErrorCodes2.AccessRefused, api.GetLastError());
    }

    [Theory]
    [InlineData("borrow")]
    [InlineData("return")]
    [InlineData("validate")]
    public void WithoutBorrowClientEachJobReturnsTheLookupError(string job)
    {
      HCMSysEntry cEntry = Carrier(1);
      cEntry.Info.Remove(CmGetInfoOption.CmBorrowClient);
      // GetInfo sets NoSuchInfo when the borrow client is absent, and each job is expected to
      // return that code.
      Assert.Equal((int)ErrorCodes2.NoSuchInfo, Run(new Session(api, cEntry), job));
    }

    [Theory]
    [InlineData(256u, (int)ErrorCodes2.AccessRefused)]
    [InlineData(0u, 227)]
    public void BorrowGoesOnOnlyWithStatusBit1Or256(uint status, int expected)
    {
      Assert.Equal(expected, new Session(api, Carrier(status)).BorrowLicense(0));
      // A status of 0 is expected to stop the borrow with 227, which is BorrowLicenseIsEnabled,
      // and to leave it as the last error.
      Assert.Equal((ErrorCodes2)expected, api.GetLastError());
    }

    [Theory]
    [InlineData(128, (int)ErrorCodes2.AccessRefused)]
    [InlineData(129, 105)]
    public void BorrowRefusesAServerNameOver128Characters(int length, int expected)
    {
      // 128 characters still reach the server and its refusal; 129 are expected to be stopped
      // early with 105.
      Assert.Equal(expected, new Session(api, Carrier(1), new string('s', length)).BorrowLicense(0));
    }

    [Fact]
    public void SessionCacheStartsEmpty()
    {
      Cache cCache = new Cache();
      Assert.NotNull(cCache.Entries);
      Assert.Empty(cCache.Entries);
    }

    [Fact]
    public void CheckoutDurationComesFromTheFirstMatchingItem()
    {
      HCMSysEntry cEntry = Carrier(1);
      cEntry.Info[CmGetInfoOption.EntryInfo] = new CmBoxEntry { FirmCode = 10, ProductCode = 20, FeatureMap = 5 };
      cEntry.Info[CmGetInfoOption.CmBorrowItems] = new[]
      {
        new CmBorrowItem { FirmCode = 10, ProductCode = 20, FeatureMap = 4, CheckoutDuration = 1 },
        new CmBorrowItem { FirmCode = 11, ProductCode = 20, FeatureMap = 7, CheckoutDuration = 2 },
        new CmBorrowItem { FirmCode = 10, ProductCode = 21, FeatureMap = 7, CheckoutDuration = 3 },
        new CmBorrowItem { FirmCode = 10, ProductCode = 20, FeatureMap = 7, CheckoutDuration = 120 },
        new CmBorrowItem { FirmCode = 10, ProductCode = 20, FeatureMap = 5, CheckoutDuration = 30 }
      };
      Session cSession = new Session(api, cEntry);
      // The entry's feature map is 5. Item 1 (map 4) lacks bit 1, and items 2 and 3 differ in firm
      // or product code. Item 4 (map 7 covers 5) gives 120, and item 5 comes too late. So 60 stays
      // 60, 0 becomes 120, and 500 is cut to 120.
      Assert.Equal(60u, cSession.Duration(cEntry, 60));
      Assert.Equal(120u, cSession.Duration(cEntry, 0));
      Assert.Equal(120u, cSession.Duration(cEntry, 500));

      // no items, then no entry info: no known limit
      cEntry.Info[CmGetInfoOption.CmBorrowItems] = new CmBorrowItem[0];
      // uint.MaxValue is the value the test expects when no limit is found.
      Assert.Equal(uint.MaxValue, cSession.Duration(cEntry, 60));
      cEntry.Info.Remove(CmGetInfoOption.EntryInfo);
      Assert.Equal(uint.MaxValue, cSession.Duration(cEntry, 60));
    }

    [Fact]
    public void BorrowDataSecretIsBoundToTheCarrierData()
    {
      HCMSysEntry cEntry = Carrier(1);
      Session cSession = new Session(api, cEntry);
      byte[] bsFirst = new byte[16], bsSecond = new byte[16], bsOther = new byte[16];
      Assert.Equal(0, cSession.Encrypt(cEntry, 1000, bsFirst));
      Assert.Equal(0, cSession.Encrypt(cEntry, 1000, bsSecond));
      Assert.Equal(0, cSession.Encrypt(cEntry, 1001, bsOther));
      // The same inputs give the same 16 bytes, and changing only the serial number from 1000 to
      // 1001 changes them.
      Assert.Equal(bsFirst, bsSecond);
      Assert.NotEqual(bsFirst, bsOther);

      // the digest of the 26 packed bytes, encrypted with the carrier's secret
      byte[] bsPacked = new uint[] { 10, 20, 10, 20, 1 }.SelectMany(BitConverter.GetBytes)
        .Concat(BitConverter.GetBytes((ushort)3)).Concat(BitConverter.GetBytes(1000u)).ToArray();
      using (Aes cAes = Aes.Create())
      {
        cAes.Key = cEntry.Secret;
        // Five uints (20 bytes), a ushort (2) and the serial (4) make 26 bytes. The first 16 bytes
        // of their SHA-256 digest, encrypted with AES-ECB under the carrier's secret, must equal
        // the session's output.
        Assert.Equal(cAes.EncryptEcb(SHA256.HashData(bsPacked)[..16], PaddingMode.None), bsFirst);
      }

      // a failing crypt returns the error it left
      Assert.Equal((int)ErrorCodes2.NoSuchInfo, cSession.Encrypt(null, 1000, bsFirst));
    }

    // the block Program wrote, with bytes 1 to 48 decrypted with the key
    private static byte[] PlainBlock(HCMSysEntry entry, byte[] key)
    {
      // The stored array is decrypted in place, so call this once per write; a second call would
      // decrypt it again.
      byte[] bsBlock = entry.Programmed[(GlobalProgrammingOption)11];
      Assert.Equal(49, bsBlock.Length);
      using (Aes cAes = Aes.Create())
      {
        cAes.Key = key;
        // Byte 0 is left plain, and bytes 1 to 48 are three whole AES blocks.
        cAes.DecryptEcb(bsBlock.AsSpan(1, 48), bsBlock.AsSpan(1, 48), PaddingMode.None);
      }
      return bsBlock;
    }

    [Fact]
    public void EnableBlockHoldsTheSettingAndTheCarrierSecret()
    {
      HCMSysEntry cEntry = Carrier(1);
      // The counter 77 is taken from the first element of this array.
      cEntry.Info[CmGetInfoOption.InternalEntryInfo] = new[] { new CmInternalEntryInfo { FirmUpdateCounter = 77 } };
      Session cSession = new Session(api, cEntry);
      byte[] bsKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

      // Taking the clock before and after the write bounds the disable time without controlling
      // the clock.
      uint before = (uint)(DateTime.UtcNow - new DateTime(2000, 1, 1)).TotalSeconds;
      Assert.Equal(0, cSession.Write(true, bsKey, 30));
      uint after = (uint)(DateTime.UtcNow - new DateTime(2000, 1, 1)).TotalSeconds;
      byte[] bsPlain = PlainBlock(cEntry, bsKey);
      CmEnablingWriteUpdate cSetting = new CmEnablingWriteUpdate();
      cSetting.Set(bsPlain);
      Assert.Equal(9, bsPlain[0]);
      Assert.Equal(4, cSetting.EnableBlockIndex);
      Assert.Equal(4, cSetting.EnableBlockItem.Index);
      Assert.Equal(77u, cSetting.FirmUpdateCounter);
      Assert.Equal(CmEnablingEnableBlockItem.OptionList.Enabled, cSetting.EnableBlockItem.Option);
      Assert.Equal(CmEnablingEnableBlockItem.TypeList.TimePin, cSetting.EnableBlockItem.Type);
      // Bytes 33 to 48 carry the carrier's 16-byte secret, after the fields that
      // CmEnablingWriteUpdate defines.
      Assert.Equal(cEntry.Secret, bsPlain[33..49]);
      // the stand-in keeps the disable time at bytes 9 to 12
      Assert.InRange(BitConverter.ToUInt32(bsPlain, 9), before + 1800u, after + 1800u);

      // no known limit (uint.MaxValue) never expires
      Assert.Equal(0, cSession.Write(true, bsKey, uint.MaxValue));
      // A write with a new setting replaces the block stored under the same option, so PlainBlock
      // reads the latest write.
      Assert.Equal(uint.MaxValue, BitConverter.ToUInt32(PlainBlock(cEntry, bsKey), 9));

      Assert.Equal(0, cSession.Write(false, bsKey, uint.MaxValue));
      bsPlain = PlainBlock(cEntry, bsKey);
      // Byte 7 is the item option: Disabled is 2.
      Assert.Equal((byte)CmEnablingEnableBlockItem.OptionList.Disabled, bsPlain[7]);
      Assert.Equal(uint.MaxValue, BitConverter.ToUInt32(bsPlain, 9));
    }

    [Fact]
    public void EmptyInternalEntryListWritesNoEnableBlock()
    {
      HCMSysEntry cEntry = Carrier(1);
      cEntry.Info[CmGetInfoOption.InternalEntryInfo] = new CmInternalEntryInfo[0];
      new Session(api, cEntry).Write(true, new byte[16], 30);
      // No counter can be read from an empty list, so Program is never reached; the return value
      // is not checked.
      Assert.Empty(cEntry.Programmed);
    }
  }
}
