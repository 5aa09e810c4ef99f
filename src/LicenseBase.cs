namespace CodeMeter
{
  // base of the license access classes
  internal class LicenseBase
  {
  }
}
