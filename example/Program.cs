using System;
using CodeMeter;

namespace Example
{
  // Loads a carrier entry on the runtime stand-in, opens a borrow session on it, runs one job and
  // prints the code it returned and the runtime's last error.
  //
  internal static class Program
  {
    private static int Main(string[] args)
    {
      string job         = args.Length > 0 ? args[0] : "borrow";
      uint maxLifeTime   = args.Length > 1 ? uint.Parse(args[1]) : 0u;
      string serverName  = args.Length > 2 ? args[2] : null;
      uint status        = args.Length > 3 ? uint.Parse(args[3]) : 1u;

      // the carrier entry with the borrow client and the borrow data that the jobs read
      HCMSysEntry cEntry = new HCMSysEntry();
      cEntry.Info[CmGetInfoOption.CmBorrowClient] = new CmBorrowClient
      {
        FirmCode = 10, ProductCode = 20, ServerName = "localhost", EnableBlock = 1
      };
      cEntry.Info[CmGetInfoOption.CmBorrowData] = new CmBorrowData
      {
        Status = status, FirmCode = 10, ProductCode = 20, FeatureMap = 1
      };

      Api cApi = new Api();
      using (LicenseAccess.BorrowSession cSession = new LicenseAccess.BorrowSession(cApi, cEntry, serverName))
      {
        int iCode;
        if (job == "borrow")
          iCode = cSession.BorrowLicense(maxLifeTime);
        else if (job == "return")
          iCode = cSession.ReturnBorrow();
        else if (job == "validate")
          iCode = cSession.ValidateBorrow();
        else
        {
          Console.Error.WriteLine("usage: borrow|return|validate [maxLifeTime] [serverName] [status]");
          return 2;
        }
        Console.WriteLine(job + ": " + iCode + ", last error " + (int)cApi.GetLastError());
      }
      return 0;
    }
  }
}
