/*
 * Supplies small state holders for reflected script-engine objects and a helper that answers
 * assembly-resolution requests with one preloaded assembly. AssemblyBinder subscribes to the
 * current domain's AssemblyResolve event when constructed and unsubscribes on Dispose, so it
 * should be disposed once the assembly no longer needs serving. Session and Expression only hold
 * references and MethodInfo handles typed as object, and Context carries a string-keyed bag of
 * values.
 */
using System;

namespace extnet
{
  internal class Context 
  {
    
    #region Constructors
    
    public Context() 
    {
      // Data starts as an empty dictionary rather than null, so callers can add entries right
      // away.
      this.Data = new System.Collections.Generic.Dictionary<string, object>();
    }
    
    #endregion
    
    #region Public Instance Fields
    public System.Collections.Generic.Dictionary<string, object> Data;
    #endregion
    
  }
  
  internal class AssemblyBinder : System.IDisposable 
  {
    
    #region Constructors
    
    public AssemblyBinder(System.Reflection.Assembly assembly) 
    {
      this._assembly = assembly;
      // The event now holds this binder, so it stays reachable and keeps answering until Dispose
      // unsubscribes it.
      AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(this.Resolve);
    }
    
    #endregion
    
    #region Instance Fields
    
    private System.Reflection.Assembly _assembly;
    
    #endregion
    
    #region Private Methods
    
    private void Unregister() 
    {
      // Removal works with a fresh delegate because delegates compare equal on the same target and
      // method.
      AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(this.Resolve);
    }
    
    #endregion
    
    #region Protected Instance Methods
    
    protected virtual void Dispose(bool disposing) 
    {
      // The handler is removed only when disposing is true; Dispose(false) leaves it subscribed.
      if (disposing) 
      {
        this.Unregister();
      }
    }
    #endregion
    
    #region Public Instance Methods
    
    public System.Reflection.Assembly Resolve(object sender, ResolveEventArgs args) 
    {
      if (args != null && null != args.Name && null != this._assembly) 
      {
        // A match needs the whole display name, so a request for a short name without version and
        // culture parts returns null here.
        if (string.Equals(args.Name, this._assembly.FullName, StringComparison.OrdinalIgnoreCase)) 
        {
          return this._assembly;
        }

        
      }
      
      return null;
    }
    
    /// <summary>Calls <c>Dispose(true)</c> and <c><see cref="M:System.GC.SuppressFinalize(System.Object)"/></c>.</summary>
    public void Dispose() 
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
    
  }
  
  internal class Expression 
  {
    #region Public Instance Fields
    public Wrappers.Callback _callback;
    
    public System.Reflection.MethodInfo _method;
    
    public object _entryFunc;
    
    public object _operations;
    
    public global::Callaren.ValueSet _ins;
    
    public global::Callaren.ValueSet _outs;
    #endregion
  }
  
  internal class Session 
  {
    
    #region Constructors
    
    /// <summary>
    /// Only the passed objects are stored; _callback and the four MethodInfo fields stay null until
    /// assigned.
    /// </summary>
    public Session(object engine, object operations, object scope, object errorListener, global::System.Type errorListenerType, global::System.Text.StringBuilder errorListenerBuilder) 
    {
      this._engine = engine;
      this._errorListener = errorListener;
      this._operations = operations;
      this._scope = scope;
      this._errorListenerType = errorListenerType;
      this._errorListenerBuilder = errorListenerBuilder;
    }
    
    #endregion
    
    #region Public Instance Fields
    public Wrappers.Callback _callback;
    
    public object _engine;
    
    public object _errorListener;
    
    public object _operations;
    
    public object _scope;
    
    public System.Reflection.MethodInfo _engineCreateSource;
    
    public System.Reflection.MethodInfo _operationsFormat;
    
    public System.Reflection.MethodInfo _sourceCompile;
    
    public System.Reflection.MethodInfo _scriptExecute;
    
    public System.Type _errorListenerType;
    
    public global::System.Text.StringBuilder _errorListenerBuilder;
    #endregion
  }
}
