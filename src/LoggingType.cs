/*
 * Enumerates three logging modes: none and two file-based kinds.
 */
namespace torneTec.CmnDSValueAccess
{
  public enum LoggingType
  {
    NONE = 0,
    PYFILE = 1,
    MFILE = 2
  }
}
