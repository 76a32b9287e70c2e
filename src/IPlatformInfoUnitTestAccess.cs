// Intended for unit test to be as close to a real PlatformInfo as possible


namespace torneTec.CmnDSValueAccess
{
  public interface IPlatformInfoUnitTestAccess
  {
    /// <summary>
    /// Looks up the test platform object by its platform name.
    /// </summary>
    IPlatformInfoUnitTest GetPlatformObject(string platformName);
  }
}
