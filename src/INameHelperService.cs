/*
 * Declares lookups from a platform name to a board name or platform configuration.
 */
namespace torneTec.CmnDSValueAccess
{
  public interface INameHelperService
  {
    string GetBoardName(string platformName, string variablePathWithPlatform, out string variablePathNorm, out bool busConnection);

    IDSCPlatformInfo GetPlatformConfiguration(string platformName);
  }
}
