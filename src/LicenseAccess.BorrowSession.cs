/*
 * Borrows a network license onto a local carrier, returns it and validates it, all through the
 * runtime Api against one session entry. BorrowLicense reads the borrow client and borrow data of
 * the entry, then opens a borrow access. It derives a 16-byte secret with EncryptBorrowData and
 * enables the time pin block through WriteEnableBlock for the duration that FindCheckoutDuration
 * finds, then programs a box identity. ReturnBorrow repeats the secret and block steps but
 * disables the block before opening a release access. The handle these calls open is kept in
 * accessHandle, which Dispose releases.
 */
using System;
using System.Security.Cryptography;
using CodeMeter;
using CodeMeter.Managing;

namespace CodeMeter
{
  internal partial class LicenseAccess : LicenseBase
  {
    // checkout for use of network licenses
    //
    internal partial class BorrowSession : IDisposable
    {
      // the runtime API behind every call
      protected Api api;
      // the access handle that BorrowLicense and ReturnBorrow open
      protected HCMSysEntry accessHandle;
      /// <summary>
      /// The session entry that most GetInfo and Program calls target; the handle passed to the
      /// helper methods can be a different one.
      /// </summary>
      private HCMSysEntry entry;
      /// <summary>
      /// Server name from the constructor; BorrowLicense puts it into the access only when it is
      /// non-empty.
      /// </summary>
      private string serverName;

      // ctor: the API, the session's entry and the configured server name (null or empty for none)
      public BorrowSession(Api api, HCMSysEntry entry, string serverName)
      {
        this.api = api;
        this.entry = entry;
        this.serverName = serverName;
      }

      internal HCMSysEntry GetEntry()
      {
        return entry;
      }

      internal string GetServerName()
      {
        return serverName;
      }

      // release the access handle while it holds one
      public void Dispose()
      {
        if (accessHandle != null && accessHandle.handle > 0u)
          api.Release(accessHandle);
      }

      // checkout command
      //
      public int BorrowLicense(uint maxLifeTime)
      {
        int iErrorCode = 0;
        // The borrow client and the borrow data must both be readable from the entry; a null from
        // either ends the call with the runtime's last error.
        CmBorrowClient cBorrowClient = (CmBorrowClient)api.GetInfo(GetEntry(),
          CmGetInfoOption.CmBorrowClient);
        if (cBorrowClient == null)
          return (int)api.GetLastError();

        CmBorrowData cBorrowData = (CmBorrowData)api.GetInfo(GetEntry(),
          CmGetInfoOption.CmBorrowData);
        if (cBorrowData == null)
          return (int)api.GetLastError();

        // Continues only when bit 1 or bit 256 of Status is set; with both clear, as for Status 0
        // or 2, it records and returns BorrowLicenseIsEnabled.
        if ((cBorrowData.Status & 1u) != 1u
            && (cBorrowData.Status & 256u) != 256u)
        {
          api.SetLastError(ErrorCodes2.BorrowLicenseIsEnabled);
          return (int)ErrorCodes2.BorrowLicenseIsEnabled;
        }

        // Firm and product code come from the borrow client and the borrow data is passed as is;
        // the runtime version field is set only for a nonzero maxLifeTime, so 0 leaves it at its
        // default.
        CmAccess2 cAccess = new CmAccess2();
        cAccess.Ctrl                   = CmAccess.Option.BorrowAccess;
        cAccess.FirmCode               = cBorrowClient.FirmCode;
        cAccess.ProductCode            = cBorrowClient.ProductCode;
        cAccess.Borrow                 = cBorrowData;
        cAccess.Credential.MaxLifeTime = maxLifeTime;
        if (maxLifeTime > 0u)
          cAccess.UsedRuntimeVersion   = (uint)Api.CmSetVersion(5, 20, 0);

        // an explicitly configured server name is used for the access
        if (GetServerName() != null && GetServerName().Length > 0)
        {
          // Returns 105 when the borrow client names a server and the configured name is over 128
          // characters; a 129-character name still passes when the borrow client's ServerName is
          // null.
          if (cBorrowClient.ServerName != null && GetServerName().Length > 128)
            return 105;
          cAccess.Servername = GetServerName();
        }

        // open local access to the license carrier
        //
        accessHandle = api.Access(
          CmAccessOption.LocalLan,
          cAccess);
        // The new handle replaces accessHandle and stays open after return, so the GetInfo,
        // EncryptBorrowData and FindCheckoutDuration calls below, and Dispose, can use it.
        if (accessHandle == null)
          return (int)api.GetLastError();

        // System info comes from the borrow access and box info from the session entry; the
        // computer name feeds the identity and the box data feeds the secret.
        CmSystem cSystem = (CmSystem)api.GetInfo(accessHandle,
          CmGetInfoOption.System);
        if (cSystem == null)
          return (int)api.GetLastError();

        CmBoxInfo boxInfo = (CmBoxInfo)api.GetInfo(GetEntry(),
          CmGetInfoOption.BoxInfo);
        if (boxInfo == null)
          return (int)api.GetLastError();

        // The secret binds both firm and product pairs, the borrow data's feature map and the
        // entry's box, and becomes the key that WriteEnableBlock encrypts the block with.
        byte[] secret = new byte[16];
        iErrorCode = EncryptBorrowData(accessHandle,
          cAccess.FirmCode,
          cAccess.ProductCode,
          cBorrowData.FirmCode,
          cBorrowData.ProductCode,
          cBorrowData.FeatureMap,
          boxInfo.BoxMask,
          boxInfo.SerialNumber,
          secret);
        if (iErrorCode != 0)
          return iErrorCode;

        // compute the validity of this activation
        uint duration = FindCheckoutDuration(accessHandle, maxLifeTime);

        // enable the block for the computed duration
        iErrorCode = WriteEnableBlock(
          true,
          (int)cBorrowClient.EnableBlock,
          secret,
          duration);
        // A duration of uint.MaxValue, which FindCheckoutDuration returns when no borrow item
        // matches, gives a disable time that never expires.
        if (iErrorCode != 0)
          return iErrorCode;

        // The identity takes box mask and serial from the box reached through the borrow access,
        // not from the session entry's box read earlier.
        CmBoxInfo cBoxInfo = (CmBoxInfo)api.GetInfo(accessHandle,
          CmGetInfoOption.BoxInfo);
        if (cBoxInfo == null)
          return (int)api.GetLastError();

        BoxIdentity identity  = new BoxIdentity();
        identity.BoxMask      = cBoxInfo.BoxMask;
        identity.SerialNumber = cBoxInfo.SerialNumber;

        // If ServerName names a remote server it identifies the box,
        // otherwise the name of this computer is used.
        int index = 0;
        // A null, empty, "localhost" or over-128-character ServerName falls back to the computer
        // name, while a name such as "srv01" is written as is; Serializer fills identity.Name from
        // index 0.
        if (cBorrowClient.ServerName == null
            || cBorrowClient.ServerName == string.Empty
            || cBorrowClient.ServerName == "localhost"
            || cBorrowClient.ServerName.Length > 128)
        {
          Serializer.Write(cSystem.ComputerName,
                      identity.Name,
                      ref index,
                      cSystem.ComputerName.Length);
        }
        else
        {
          Serializer.Write(cBorrowClient.ServerName,
                      identity.Name,
                      ref index,
                      cBorrowClient.ServerName.Length);
        }

        byte[] response;
        // The serialized identity is programmed into the session entry with option 95; only the
        // success flag is checked, not the response.
        if (!api.Program(GetEntry(),
          (GlobalProgrammingOption)95,
          ((ICmGetSet)identity).Get(),
          out response))
          return (int)api.GetLastError();

        return 0;
      }

      // return the checked out license
      //
      public int ReturnBorrow()
      {
        int iErrorCode = 0;
        CmBorrowClient cBorrowClient = (CmBorrowClient)api.GetInfo(GetEntry(),
          CmGetInfoOption.CmBorrowClient);
        if (cBorrowClient == null)
          return (int)api.GetLastError();

        // Unlike the borrow, this access is aimed at the server's box by the mask, serial and name
        // the borrow client holds.
        CmAccess2 cAccess = new CmAccess2();
        cAccess.Ctrl            = (CmAccess.Option)4194560;
        cAccess.FirmCode        = cBorrowClient.FirmCode;
        cAccess.ProductCode     = cBorrowClient.ProductCode;
        cAccess.BoxMask         = cBorrowClient.ServerBoxMask;
        cAccess.SerialNumber    = cBorrowClient.ServerBoxSerial;
        cAccess.Servername      = cBorrowClient.ServerName;

        // open access to the license carrier of the server
        accessHandle = api.Access(
          CmAccessOption.LocalLan,
          cAccess);
        if (accessHandle == null)
          return (int)api.GetLastError();

        CmBoxInfo cBoxInfo = (CmBoxInfo)api.GetInfo(GetEntry(),
          CmGetInfoOption.BoxInfo);
        if (cBoxInfo == null)
          return (int)api.GetLastError();

        // An identity with no fields set here is programmed with the same option 95 that
        // BorrowLicense uses to store the name.
        BoxIdentity identity = new BoxIdentity();
        byte[] response;
        if (!api.Program(GetEntry(),
          (GlobalProgrammingOption)95,
          ((ICmGetSet)identity).Get(),
          out response))
          return (int)api.GetLastError();

        CmBoxEntry cBoxEntry = (CmBoxEntry)api.GetInfo(GetEntry(),
          CmGetInfoOption.EntryInfo);
        if (cBoxEntry == null)
          return (int)api.GetLastError();

        // Here the firm code, product code and feature map come from the entry info rather than
        // from the borrow data, with the server access handle doing the crypt.
        byte[] secret = new byte[16];
        iErrorCode = EncryptBorrowData(accessHandle,
         cAccess.FirmCode,
         cAccess.ProductCode,
         cBoxEntry.FirmCode,
         cBoxEntry.ProductCode,
         cBoxEntry.FeatureMap,
         cBoxInfo.BoxMask,
         cBoxInfo.SerialNumber,
         secret);
        if (iErrorCode != 0)
          return iErrorCode;

        // disable the block again
        iErrorCode = WriteEnableBlock(
          false,
          (int)cBorrowClient.EnableBlock,
          secret,
          uint.MaxValue);
        // When disabling, WriteEnableBlock ignores the duration argument and writes a disable time
        // of uint.MaxValue.
        if (iErrorCode != 0)
          return iErrorCode;

        CmBorrowData cBorrowData = (CmBorrowData)api.GetInfo(GetEntry(),
           CmGetInfoOption.CmBorrowData);
        if (cBorrowData == null)
          return (int)api.GetLastError();

        // release the borrowed license
        cAccess.Ctrl   = CmAccess.Option.BorrowRelease;
        // The release carries the borrow data read after the block was disabled, and the server
        // access is released first so only the release access is then held.
        cAccess.Borrow = cBorrowData;

        if (accessHandle != null && accessHandle.handle > 0u)
          api.Release(accessHandle);

        accessHandle = api.Access(CmAccessOption.LocalLan, cAccess);
        if (accessHandle == null)
          return (int)api.GetLastError();

        // The release access is closed at once; iErrorCode is 0 here because every earlier failure
        // has already returned.
        api.Release(accessHandle);
        return iErrorCode;
      }

      // validate the checked out license
      //
      public int ValidateBorrow()
      {
        // Success means only that a BorrowValidate access to the borrow client's product could be
        // opened; the handle is released at once and 0 returned.
        CmBorrowClient cBorrowClient = (CmBorrowClient)api.GetInfo(GetEntry(),
          CmGetInfoOption.CmBorrowClient);
        if (cBorrowClient == null)
          return (int)api.GetLastError();

        CmBorrowData cBorrowData = (CmBorrowData)api.GetInfo(GetEntry(),
          CmGetInfoOption.CmBorrowData);
        if (cBorrowData == null)
          return (int)api.GetLastError();

        CmAccess2 cAccess = new CmAccess2();
        cAccess.Ctrl                   = CmAccess.Option.BorrowValidate;
        cAccess.FirmCode               = cBorrowClient.FirmCode;
        cAccess.ProductCode            = cBorrowClient.ProductCode;
        cAccess.Borrow                 = cBorrowData;

        // open local access to the license carrier
        HCMSysEntry hBorrow = api.Access(
          CmAccessOption.LocalLan,
          cAccess);
        if (hBorrow == null)
          return (int)api.GetLastError();

        System.Diagnostics.Trace.Assert(hBorrow != null);

        // release the access handle again
        api.Release(hBorrow);
        return 0;
      }

      // Compute the duration of the checkout as minimum of the
      // checkout duration of the matching borrow item and the
      // provided argument in minutes.
      //
      protected uint FindCheckoutDuration(HCMSysEntry entry, uint maxDuration)
      {
        // get the session entry for this product
        CmBoxEntry cBoxEntry = (CmBoxEntry)api.GetInfo(GetEntry(),
          CmGetInfoOption.EntryInfo);
        // uint.MaxValue stands for no limit, here and when no borrow items exist or none matches.
        if (cBoxEntry == null)
          return uint.MaxValue;

        // get the list of borrow items
        CmBorrowItem[] cBorrowItems = (CmBorrowItem[])api.GetInfo(entry,
          CmGetInfoOption.CmBorrowItems);

        if (cBorrowItems == null || cBorrowItems.Length == 0)
          return uint.MaxValue;

        // find the first matching entry
        int iIndex = 0;
        int iSize  = cBorrowItems.Length;
        // An item matches when its feature map covers every bit of the entry's and firm and
        // product codes are equal; entry 0x5 matches item 0x7 (0x5 & 0x7 = 0x5) but not item 0x4.
        // The first match wins.
        while (iIndex < iSize)
        {
          // check the provided feature map
          // against the selected product
          if  ((cBoxEntry.FeatureMap &
                cBorrowItems[iIndex].FeatureMap
              ) != cBoxEntry.FeatureMap)
          {
            iIndex++;
            continue;
          }

          if (cBorrowItems[iIndex].FirmCode != cBoxEntry.FirmCode)
          {
            iIndex++;
            continue;
          }

          if (cBorrowItems[iIndex].ProductCode != cBoxEntry.ProductCode)
          {
            iIndex++;
            continue;
          }

          // A maxDuration of 0 means no cap; otherwise the smaller value wins, so item 60 and
          // argument 30 give 30.
          if (maxDuration == 0)
            return cBorrowItems[iIndex].CheckoutDuration;
          else
            return Math.Min(
                 cBorrowItems[iIndex].CheckoutDuration,
                 maxDuration);
        }

        return uint.MaxValue;
      }

      // Writes the time pin enable block of the entry. When enabling,
      // the block expires after the given duration in minutes,
      // otherwise it is disabled without expiration.
      //
      protected int WriteEnableBlock(
        bool enable,
        int enableBlockIndex,
        byte[] key,
        uint duration
        )
      {
        // The write carries the firm update counter of the first internal entry info; an empty
        // list returns the last error just as a null one does.
        CmInternalEntryInfo[] cInternalEntryInfos =
          (CmInternalEntryInfo[])api.GetInfo(GetEntry(),
            CmGetInfoOption.InternalEntryInfo);
        if (cInternalEntryInfos == null)
          return (int)api.GetLastError();

        if (cInternalEntryInfos.Length == 0)
          return (int)api.GetLastError();

        CmEnablingWriteUpdate cSetting = new CmEnablingWriteUpdate();
        cSetting.EnableBlockIndex      = (byte)enableBlockIndex;
        cSetting.Ctrl                  = (CmEnablingWriteUpdate.Option)9;
        cSetting.FirmUpdateCounter     = cInternalEntryInfos[0].FirmUpdateCounter;
        cSetting.EnableBlockItem.Index = (byte)enableBlockIndex;
        if (enable)
          cSetting.EnableBlockItem.Option =
            CmEnablingEnableBlockItem.OptionList.Enabled;
        else
          cSetting.EnableBlockItem.Option =
            CmEnablingEnableBlockItem.OptionList.Disabled;

        cSetting.EnableBlockItem.Type  =
          CmEnablingEnableBlockItem.TypeList.TimePin;

        CmTime cTime = new CmTime();
        CmEnablingTimePin cPin = new CmEnablingTimePin();

        if (enable)
        {
          // compute the expiration time of this activation
          // in seconds since 1.1.2000 0:00 am
          DateTime now           = DateTime.UtcNow;
          // Subtracting from UtcNow ignores the Kind of the unspecified 2000 date, so the base is
          // taken as midnight UTC.
          TimeSpan t             = now.Subtract(new DateTime(
            2000, 1, 1, 0, 0, 0));
          // The disable time is the current time in seconds since 1.1.2000 plus the duration
          // converted to seconds. A duration of 30 adds 1800; a sum past uint.MaxValue, as for
          // uint.MaxValue (no known limit), stays at uint.MaxValue, which never expires.
          ulong seconds          = (ulong)t.TotalSeconds + duration * 60ul;

          cTime.SetTime((uint)Math.Min(seconds, uint.MaxValue));
          cPin.DisableTime       = cTime;
        }
        else
        {
          cTime.SetTime(uint.MaxValue);
          cPin.DisableTime = cTime;
        }
        cPin.Text             = "";
        cPin.EnableAccessCode = new byte[0];
        cSetting.EnableBlockItem.TimePin = cPin;

        byte[] secret = new byte[16];
        uint offset;
        // The header sizes plus the 16-byte secret give 7 + 4 + 7 + 16 = 34 bytes.
        offset = 7u + // crypto header
                 4u + // encrypted number
                 7u + // mac header
                   (uint)secret.Length;

        CmEnablingAppContext cContext  = new CmEnablingAppContext();
        // GetEnablingData replaces secret with the enabling data; the old array's length, 16, is
        // passed as the size, and the layout below asserts a 16-byte result.
        if (!api.GetEnablingData(GetEntry(), cContext, out secret, (uint)secret.Length))
          return (int)api.GetLastError();

        // round up to full 16 byte blocks
        uint blockSize = 16u * (offset / 16u + (offset % 16u == 0u ? 0u : 1u));
        System.Diagnostics.Trace.Assert(blockSize % 16u == 0u);
        // For 34 bytes, blockSize is 16 * (2 + 1) = 48, so offset becomes 49: one leading byte
        // plus three blocks.
        offset = blockSize + 1u;

        System.Diagnostics.Trace.Assert(secret.Length == 16);
        // cWrite is 49 - 16 + 16 = 49 bytes, with the serialized setting at the start and the
        // enabling data at bytes 33 to 48, the end of the last block.
        byte[] cWrite = new byte[offset - 16u + secret.Length];

        System.Array.Copy(cSetting.Get(), 0, cWrite, 0, cSetting.GetSize());
        System.Array.Copy(secret, 0, cWrite, (int)offset - 16, secret.Length);

        cSetting.Set(cWrite);

        uint bufferSize = 80u;
        byte[] buffer   = new byte[bufferSize];

        // Only bytes 1 to 48 are encrypted, in an 80-byte scratch buffer, with the key from
        // EncryptBorrowData; byte 0 stays plain and the ciphertext goes back to the same place.
        System.Array.Copy(cWrite, 1, buffer, 0, (int)blockSize);

        BlockEncryptor encryptor = new BlockEncryptor();
        encryptor.SetKey(key);
        encryptor.Encrypt(buffer, 0, ref bufferSize);

        System.Array.Copy(buffer, 0, cWrite, 1, (int)blockSize);

        byte[] response;
        // The partly encrypted buffer is programmed into the session entry with option 11.
        if (!api.Program(GetEntry(),
          (GlobalProgrammingOption)11,
          cWrite,
          out response))
          return (int)api.GetLastError();

        return 0;
      }

      // create a private authentication code from the product
      // and box data. The result is given back in a byte array
      // of 16 bytes length.
      //
      protected int EncryptBorrowData(HCMSysEntry entry,
        uint firmCode, uint productCode,
        uint entryFirmCode, uint entryProductCode,
        uint featureMap, ushort boxMask, uint serialNumber,
        byte[] result)
      {
        // 26 bytes in total: five 4-byte values, a 2-byte box mask and a 4-byte serial, in the
        // order written below.
        byte[] bsWrite   = new byte[
                              4+ // FirmCode
                              4+ // ProductCode
                              4+ // FirmCode
                              4+ // ProductCode
                              4+ // FeatureMap
                              2+ // BoxMask
                              4];// SerialNumber

        int index        = 0;
        Serializer.Write(firmCode,bsWrite,ref index);
        Serializer.Write(productCode,bsWrite,ref index);
        Serializer.Write(entryFirmCode,bsWrite,ref index);
        Serializer.Write(entryProductCode,bsWrite,ref index);
        Serializer.Write(featureMap,bsWrite,ref index);
        Serializer.Write(boxMask,bsWrite,ref index);
        Serializer.Write(serialNumber,bsWrite,ref index);

        byte[] bsDigest;
        // The digest is encrypted in place by the box behind entry and only its first 16 bytes are
        // used; a zero from Crypt returns the last error.
        api.ComputeDigest(bsWrite, out bsDigest);

        CmCrypt cCrypt          = new CmCrypt();
        cCrypt.BaseCrypt.Ctrl       = (CmBaseCrypt.Option)50331650;
        cCrypt.BaseCrypt.KeyExtType = 137u;

        if (api.Crypt(
              entry,
              CmCryptOption.DirectEncryption,
              cCrypt,
              bsDigest,
              0, 16u) == 0)
          return (int)api.GetLastError();

        // result must hold at least 16 bytes and is written only when every step succeeds.
        Array.Copy(bsDigest, 0, result,0,16);
        return 0;
      }
    }
  }
}
