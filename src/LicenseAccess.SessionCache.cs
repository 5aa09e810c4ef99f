/*
 * Keeps cached entries in a Hashtable, which the constructor creates empty through Initialize.
 */
using System.Collections;
namespace CodeMeter
{
  internal partial class LicenseAccess
  {
    internal partial class SessionCache
    {
      // ctor
      public SessionCache()
      {
        Initialize();
      }

      protected Hashtable entries;

      // start with an empty cache
      protected void Initialize()
      {
        entries = new Hashtable();
      }

      internal static readonly object syncRoot = null;
    }
  }
}
