/*
 * Writes each message as one line prefixed with the calling action name and flushes it at once.
 * Its finalizer disposes without touching the writer.
 */
using Aras.IOM;
using PwbArasCommon;


namespace PwbServerAddin
{
  public class PwbLogApi : PwbApiBase
  {
    public PwbLogApi(Item CallingMethodItem) : base(CallingMethodItem)
    {
      Log("PwbLogApi.PwbLogApi -> _CallingMethodName:'" + _CallingMethodName + "'.");
    }

    ~PwbLogApi()
    {
      Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }

    public override void Log(string Str)
    {
      if (_Log == null)
      {
        return;
      }
      _Log.WriteLine("Log from '" + _CallingMethodName + "' :" + Str, true);
      FlushLog();
    }
  }
}
