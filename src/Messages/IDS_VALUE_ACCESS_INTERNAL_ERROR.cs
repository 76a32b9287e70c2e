using System;
using torneTec.Common.MessageHandler;

namespace torneTec.CmnDSValueAccess.Messages
{
  public class IDS_VALUE_ACCESS_INTERNAL_ERROR : BaseMessage
  {

    /// <summary>
    /// (en)Creates an instance of the IDS_VALUE_ACCESS_INTERNAL_ERROR type message
    /// 
    /// %1 = Subroutine name where error occured.
    /// %2 = Exception error code
    /// </summary>
    /// <param name="subName">(en)This parameter is the value for %1.</param>
    /// <param name="errorCode">(en)This parameter is the value for %2.</param>
    public IDS_VALUE_ACCESS_INTERNAL_ERROR(String subName, String errorCode)
      : base(Severity.Error)
    {
      // These values are fixed, so every instance of this message carries the same module name,
      // numbers and code.
      this.ModuleName = "CmnDSValueAccess";
      this.MainModuleNumber = 71;
      this.SubModuleNumber = 550;
      this.MessageCode = 1;
      this.DialogFormat = DialogFormat.ERR_TITLE_0_RESULTINFOTOP_1_BOTTOM_2_CONTINUEBUTTON_1OKBUTTON_HELPBUTTON_WARNINGSYMBOL;
      // Order matters here: subName fills %1 and errorCode fills %2.
      this.AddParameter(subName);
      this.AddParameter(errorCode);
    }
  }
}
