/*
 * Gives server-side actions a shared start-up and teardown around a file log. The constructor
 * reads the calling item's action name and Innovator, may pull log settings from the server
 * session cache, and opens a log writer. Subclasses supply Log, which the constructor already
 * calls once, so an override may rely only on fields set here. Disposal closes the writer once and
 * nulls it, after which FlushLog and DisposeLog do nothing.
 */
using System;


namespace PwbServerAddin
{
  public abstract class PwbApiBase : IDisposable
  {
    public abstract void Log(string Str);
    internal CadSync.ArasUtilities CacheHelper {get; set;} = null!;

    protected string ServerLogDirStr;
    protected string RestrictLogToUsers;
    protected string ServerLogFileNamePrefix;

    protected string ConfiguredServerLogDirFromSessionCacheKey = "PwbServerLogDir";
    protected string CurrentUserNameFromSessionCacheKey = "PwbUserName";
    protected string CurrentDatabaseNameFromSessionCacheKey = "PwbDatabaseName";
    protected string CurrentRestrictLogToUsersFromSessionCacheKey = "PwbRestrictLogToUsers";

    protected string ConfiguredServerLogDirFromSessionCacheValue = "";
    protected string CurrentUserNameFromSessionCacheValue = "";
    protected string CurrentDatabaseNameFromSessionCacheValue = "";
    protected string CurrentRestrictLogToUsersFromSessionCacheValue;

    protected string UseServerSessionCacheKey = "PwbUseServerSessionCache";
    protected bool UseServerSessionCache;
    protected bool RetrievedFromCache;

    [System.CLSCompliant(false)]
    protected readonly Aras.IOM.Item _CallingMethodItem;
    [System.CLSCompliant(false)]
    protected readonly string _CallingMethodName;
    [System.CLSCompliant(false)]
    protected readonly Aras.IOM.Innovator _Innovator;

    [System.CLSCompliant(false)]
    protected PwbArasCommon.TempFileWriter _Log;
    [System.CLSCompliant(false)]
    protected bool _IsDisposed;

    protected PwbApiBase(Aras.IOM.Item CallingMethodItem)
    {
      _CallingMethodItem = CallingMethodItem;
      // The action name also forms the log file prefix, e.g. action 'GetBom' gives
      // 'PwbServerLog_GetBom_'.
      _CallingMethodName = _CallingMethodItem.getAction();
      _Innovator = _CallingMethodItem.getInnovator();

      ServerLogDirStr = "PwbServerLogDir";
      RestrictLogToUsers = "PwbRestrictLogToUsers";
      ServerLogFileNamePrefix = "PwbServerLog_" + _CallingMethodName + "_";
      CacheHelper = new CadSync.ArasUtilities();
      // InnovatorObj returns _Innovator, so this must stay after _Innovator is assigned above.
      UseServerSessionCache = CacheHelper.IsVariableTrue(InnovatorObj, UseServerSessionCacheKey);
      RetrievedFromCache = false;
      if (UseServerSessionCache)
      {
        // The four out values replace the defaults, and a non-null log directory counts as a cache
        // hit.
        CacheHelper.LoadSessionValues(ConfiguredServerLogDirFromSessionCacheKey, CurrentUserNameFromSessionCacheKey, CurrentDatabaseNameFromSessionCacheKey, CurrentRestrictLogToUsersFromSessionCacheKey, out ConfiguredServerLogDirFromSessionCacheValue, out CurrentUserNameFromSessionCacheValue, out CurrentDatabaseNameFromSessionCacheValue, out CurrentRestrictLogToUsersFromSessionCacheValue);
        if (ConfiguredServerLogDirFromSessionCacheValue != null)
        {
          RetrievedFromCache = true;
        }
      }
      bool IsCalledFromAction = true;
      // The four session values go by ref, so the helper can read them and also hand back what it
      // resolves. When the cache is off they still hold their initial values.
      _Log = CacheHelper.OpenTempFileWriter(_Innovator, ServerLogDirStr, RestrictLogToUsers, ServerLogFileNamePrefix, ref ConfiguredServerLogDirFromSessionCacheValue, ref CurrentUserNameFromSessionCacheValue, ref CurrentDatabaseNameFromSessionCacheValue, ref CurrentRestrictLogToUsersFromSessionCacheValue, IsCalledFromAction);
      // Runs the subclass override before the subclass constructor body.
      Log("PwbApiBase initialization finished");
    }

    public Aras.IOM.Item GetCallingMethod()
    {
      return _CallingMethodItem;
    }

    public Aras.IOM.Innovator InnovatorObj
    {
      get
      {
        return _Innovator;
      }
    }

    protected void FlushLog()
    {
      if (null != _Log)
      {
        _Log.Flush();
      }
    }

    public void DisposeLog()
    {
      if (null != _Log)
      {
        _Log.Dispose();
        // Nulling the writer makes a second DisposeLog or a later FlushLog skip it.
        _Log = null!;
      }
    }

    // region Dispose
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!_IsDisposed)
      {
        // On the finalizer path (disposing false) the writer is left alone, since that managed
        // object may already be finalized.
        if (disposing)
        {
          DisposeLog();
        }
        _IsDisposed = true;
      }
    }
    // endregion
  }
}
