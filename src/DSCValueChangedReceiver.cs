/*
 * Implements the value-changed callback with an empty body, so received values are discarded.
 */
using torneTec.Common.ValueAccess;
using torneTec.CmnDSValueAccess;

namespace torneTec.CmnDSValueAccess
{
  public class DSCValueChangedReceiver : IValueChangedReceiver
  {
    public void ValueChanged(object value)
    {
      
    }
  }
}
