using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Wrappers;

namespace Callaren;

#region Classes

public partial class Sequence : IDisposable
{
    /// <summary>
    /// Owns the sequence handle and both handle contexts. Dispose releases them.
    /// </summary>
    private Callback? _callback;

    private readonly Handles.Handle _sequence;

    private readonly Handles.HandleContext _context;
    private readonly Handles.HandleContext _contextSec;

    private ValueSet? _fields;
    private ValueSet? _fieldsSec;

    private ValueSet? _values;
    private ValueSet? _valuesSec;

    private object? _sync;

    /// <summary>
    /// GC.KeepAlive keeps the sequence reachable until the raw handle value has been read.
    /// </summary>
    internal long GetHandle()
    {
        var result = _sequence.Data;
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Returns the value set represented by fields.
    /// </summary>
    public ValueSet? GetValues()
    {
        // Returns the held set itself, not a copy, so changes made through it are visible here.
        return _values;
    }

    /// <summary>
    /// Returns the value set represented by fieldsSec.
    /// </summary>
    public ValueSet? GetValuesSec()
    {
        return _valuesSec;
    }

    /// <summary>
    /// Returns a new sequence composed of only the given fields.
    /// fields and fieldsSec accept both a single string for a single primary and secondary field, or an array
    /// of strings for multiple primary and secondary fields.
    /// </summary>
    /// <param name="fields">Type is <see cref="System.String"/> or <see cref="System.String"/>[].</param>
    /// <param name="fieldsSec">Type is <see cref="System.String"/> or <see cref="System.String"/>[].</param>
    public Sequence? Recompose(object? fields, [Optional] object? fieldsSec)
    {
        // fieldsSec is optional. Each argument may be one string or an array of strings.
        var aFieldsSec = Module1.ToStringArray(Module1.GetArgument(fieldsSec));
        var aFields = Module1.ToStringArray(fields);

        var result = RecomposeCore(aFields, aFieldsSec);
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Returns a new sequence composed of only the given fields.
    /// </summary>
    [ComVisible(false)]
    public Sequence? Recompose(string[]? fields, string[]? fieldsSec)
    {
        return RecomposeCore(fields, fieldsSec);
    }

    /// <summary>
    /// Returns a new sequence composed of only the given fields.
    /// </summary>
    [ComVisible(false)]
    public Sequence? Recompose(string[]? fields)
    {
        return RecomposeCore(fields, null);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Releases the secondary context, then the primary context, then the sequence handle. The
    /// nested finally blocks still release the later ones if an earlier Dispose throws.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _contextSec?.Dispose();
            }
            finally
            {
                try
                {
                    _context?.Dispose();
                }
                finally
                {
                    _sequence?.Dispose();
                }
            }
        }
    }
}

#endregion
