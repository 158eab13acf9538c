using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleRio;

public abstract class NordelixApiBase : IDisposable
{
    internal ZenlaVio.Services.PwInnovatorWrapper ir;

    /// <summary>
    /// Configuration key of the log directory-path. The variable MUST be configured
    /// in the Configuration.xml-file, see existing Configuration.xml-files for examples.
    /// </summary>
    protected string ServerLogDirStr;

    /// <summary>
    /// Configuration key of which user-names to log from.
    /// Separate user-names with a pipe char '|'. For example; 'admin|dba'. Not case sensitive.
    /// The variable MUST be configured in the Configuration.xml-file, see existing
    /// Configuration.xml-files for examples.
    /// </summary>
    protected string RestrictLogToUsers;

    /// <summary>
    /// Prefix of the server log file name.
    /// </summary>
    protected string ServerLogFileNamePrefix;

    protected string CurrentRestrictLogToUsersFromSessionCacheValue;

    protected int CallStackHistoryLevels;

    /// <summary>
    /// Whether the log settings are read from the server session cache.
    /// </summary>
    protected bool UseServerSessionCache;
    protected bool RetrievedFromCache;

    protected string ConfiguredServerLogDirFromSessionCacheKey = "NordelixServerLogDir";
    protected string CurrentUserNameFromSessionCacheKey = "NordelixUserName";
    protected string CurrentDatabaseNameFromSessionCacheKey = "NordelixDatabaseName";
    protected string CurrentRestrictLogToUsersFromSessionCacheKey = "NordelixRestrictLogToUsers";
    protected string ConfiguredServerLogDirFromSessionCacheValue = "";
    protected string CurrentUserNameFromSessionCacheValue = "";
    protected string CurrentDatabaseNameFromSessionCacheValue = "";
    protected string UseServerSessionCacheKey = "NordelixUseServerSessionCache";


    [CLSCompliant(false)]
    protected readonly Aras.IOM.Item _CallingMethodItem;
    [CLSCompliant(false)]
    protected readonly string _CallingMethodName;
    [CLSCompliant(false)]
    protected readonly Aras.IOM.Innovator _Innovator;
    [CLSCompliant(false)]
    protected NordelixArasCommon.TempFileWriter _Log;
    [CLSCompliant(false)]
    protected bool _IsDisposed;

    //Purpose: Get derived classes constructors log initialization.
    // *   Otherwise must be copied to all derived classes constructors.
    // *   This functionality will not work otherwise, simple as that.
    protected NordelixApiBase(Aras.IOM.Item CallingMethodItem)
    {
        _CallingMethodItem = CallingMethodItem;

        // CallingMethodItem must not be null, or this line throws.
        _CallingMethodName = _CallingMethodItem.getAction();

        _Innovator = _CallingMethodItem.getInnovator();

        ServerLogDirStr = "NordelixServerLogDir";

        RestrictLogToUsers = "NordelixRestrictLogToUsers";

        // For an action named "MyMethod" the prefix is "NordelixServerLog_MyMethod_".
        ServerLogFileNamePrefix = ("NordelixServerLog_" + _CallingMethodName + "_");

        /*
         * The reason for using cached variables is that
         * NordelixApiBase is mostly called multiple times for
         * each user calling a particular server-method.
         */
        ir = new();
        UseServerSessionCache=ir.RetrieveBoolFromConfiguration(_Innovator,UseServerSessionCacheKey);
        // Reset before the cache check so it stays false when session caching is off.
        RetrievedFromCache = false;
        if (UseServerSessionCache)
        {
            ir.RetrieveMultipleValuesFromSessionCache(ConfiguredServerLogDirFromSessionCacheKey, CurrentUserNameFromSessionCacheKey, CurrentDatabaseNameFromSessionCacheKey, CurrentRestrictLogToUsersFromSessionCacheKey,
            out ConfiguredServerLogDirFromSessionCacheValue,out CurrentUserNameFromSessionCacheValue,out CurrentDatabaseNameFromSessionCacheValue,out CurrentRestrictLogToUsersFromSessionCacheValue);

            // Only the log directory value decides RetrievedFromCache. The other cached values may
            // still be null.
            if (ConfiguredServerLogDirFromSessionCacheValue != null)
            {
                RetrievedFromCache = true;
            }
        }

        bool runConfigChecks = true;
        _Log = ir.GetInitializedLogFromConfiguration(_Innovator, ServerLogDirStr, RestrictLogToUsers, ServerLogFileNamePrefix,
            ref ConfiguredServerLogDirFromSessionCacheValue, ref CurrentUserNameFromSessionCacheValue, ref CurrentDatabaseNameFromSessionCacheValue, ref CurrentRestrictLogToUsersFromSessionCacheValue, ref CallStackHistoryLevels, runConfigChecks);


        //Starts with "NordelixApiBase: " so that any other log is filterable.
        Log("NordelixApiBase: Initialization finished.");

        // CallStackHistoryLevels is only set through the ref argument above. It stays 0 otherwise,
        // and then no stack is logged.
        if (CallStackHistoryLevels > 0)
        {
            Log("NordelixApiBase: Maximum Call Stack History Levels: '" + CallStackHistoryLevels.ToString() + "'.");
            Log("NordelixApiBase: Call Stack History Start:\n" + GetCallStackHistoryString(CallStackHistoryLevels));
            Log("NordelixApiBase: Call Stack History End.");
        }
    }

    //Purpose: Return the item of the calling server-method.
    public Aras.IOM.Item GetCallingMethod()
    {
        return _CallingMethodItem;
    }


    //Purpose: Expose _Innovator for derived classes.
    public Aras.IOM.Innovator InnovatorObj
    {
        get
        {
            return _Innovator;
        }
    }

    /// <summary>
    /// This is called from the base constructor before the derived constructor body runs, so
    /// overrides must use only base fields such as _Log.
    /// </summary>
    public abstract void Log(string Str);

    protected string GetCallStackHistoryString(int CallStackHistoryLevels)
    {
        // Skipping three frames drops this method, the base constructor and the derived
        // constructor when called from the constructor, so entry 1 is the code that created the
        // object. The false avoids reading file and line data.
        var callStackTrace = new System.Diagnostics.StackTrace(3, false); //Skip log methods.
        var frames = callStackTrace.GetFrames();
        if (frames == null) return string.Empty;
        // Take returns fewer entries when the stack is shorter than the requested levels.
        var frameStrings = frames.Take(CallStackHistoryLevels)
            .Select((frame,idx) =>
            {
                var method = frame.GetMethod();
                // DeclaringType can be null, which prints as ".Name". Example output: "1.
                // Ns.Type.Method".
                return $"{idx+1}. {method.DeclaringType?.FullName}.{method.Name}";
            });
        return string.Join(Environment.NewLine, frameStrings);
    }

    protected void FlushLog()
    {
        if (_Log != null)
        {
            _Log.Flush();
        }
    }

    public void DisposeLog()
    {
        if (_Log != null)
        {
            _Log.Dispose();
            // Nulling lets later Log and FlushLog calls skip writing, and makes repeated calls
            // harmless.
            _Log = null!;
        }
        return;
    }

    public void Dispose()
    {
        // Do not change this code.  Put cleanup code in Dispose(bool disposing).
        Dispose(true);
        // After an explicit Dispose the finalizer does not need to run.
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_IsDisposed)
        {
            if (disposing)
            {
                DisposeLog(); // dispose managed resources
            }
        }
        // Set on every path, so a second Dispose call does nothing.
        _IsDisposed = true;
    }

}//CLASS END

/// <summary>
/// Writes each message prefixed with the calling method's action name.
/// </summary>
public class NordelixLogApi : NordelixApiBase {

    public NordelixLogApi(Aras.IOM.Item CallingMethodItem)
        : base(CallingMethodItem)
    {
        Log("NordelixLogApi.NordelixLogApi -> _CallingMethodName:'" + _CallingMethodName + "'.");
    }//PUBLIC END

    /// <summary>
    /// Passes false so the finalizer never touches _Log, which may already have been finalized.
    /// </summary>
    ~NordelixLogApi()
    {
        Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
    }

    /// <summary>
    /// Simple write to log method.
    /// </summary>    
    public override void Log(string Str)
    {
        if (_Log != null)
        {
            _Log.WriteLine("Log from '" + _CallingMethodName + "' :" + Str, true);
            // Flushing after every line keeps entries on disk even if the object is never
            // disposed.
            FlushLog();
        }
    }//LOG END

}//CLASS END

/// <summary>
/// This class is used to group "node things. Like what a desktop cad is"...
/// </summary>
public class CadNodeInfo
{
    readonly bool _IsModified;
    readonly string _PartNumber;
    readonly string _FileName;
    readonly IDictionary<string, string> _CadStdAttrs;
    readonly IDictionary<string, string> _UserDefCadAttrs;
    readonly IDictionary<string, string> _SpecialCadProperties;
    readonly IDictionary<string, string> _PartPdmNodeData;
    readonly IDictionary<string, string> _CadPdmNodeData;

    readonly List<IDictionary<string, string>> _BomChildren;

	/// <summary>
	/// Collections are stored as given, not copied, so later changes by the caller show through the
	/// getters. Null arguments are accepted.
	/// </summary>
	public CadNodeInfo(bool IsModified, string PartNumber, string FileName, IDictionary<string, string> CadStdAttrs,
            IDictionary<string,string> UserDefCadAttrs, IDictionary<string,string> SpecialCadProperties,
            IDictionary<string, string> PartPdmNodeData, IDictionary<string, string> CadPdmNodeData,
            List<IDictionary<string, string>> BomChildren
        )
	{
        _IsModified = IsModified;
        _PartNumber = PartNumber;
        _FileName = FileName;
        _CadStdAttrs = CadStdAttrs;
        _UserDefCadAttrs = UserDefCadAttrs;
        _SpecialCadProperties = SpecialCadProperties;
        _PartPdmNodeData = PartPdmNodeData;
        _CadPdmNodeData = CadPdmNodeData;

        _BomChildren = BomChildren;
	}

    public bool GetIsModified()
    {
        return _IsModified;
    }

    public string GetPartNumber()
    {
        return _PartNumber;
    }

    public string GetFileName()
    {
        return _FileName;
    }

    public IDictionary<string, string> GetCadStdAttrs()
    {
        return _CadStdAttrs;
    }

    public IDictionary<string, string> GetCadUserDefAttrs()
    {
        return _UserDefCadAttrs;
    }

    public IDictionary<string, string> GetSpecialCadProperties()
    {
        return _SpecialCadProperties;
    }

    public IDictionary<string, string> GetPartPdmNodeData()
    {
        return _PartPdmNodeData;
    }

    public IDictionary<string, string> GetCadPdmNodeData()
    {
        return _CadPdmNodeData;
    }

	#region Indirect index accessor
    public int GetBomChildrenCount()
	{
		// Throws if the node was built with a null BomChildren list.
		return _BomChildren.Count;
	}
	public IDictionary<string, string> GetBomChildData(int i)
    {
        // i must be in 0..GetBomChildrenCount()-1, or the list throws ArgumentOutOfRangeException.
        return _BomChildren[i];
    }
	#endregion

}//CLASS END
