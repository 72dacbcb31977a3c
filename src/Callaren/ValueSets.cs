using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Wrappers;
using Handles;

namespace Callaren;

#region Classes

/// <summary>
/// Represents a named value in a value set.
/// See also <see cref="ValueSet"/>.
/// </summary>
public class Value
{
    /// <summary>
    /// The name is fixed. _type is the type reported while _data is null, for example in a schema
    /// entry.
    /// </summary>
    private readonly string _name;

    private object? _data;

    private Type? _type;

    /// <summary>
    /// Internal method for creating a copy of this value with details set by the caller. 
    /// </summary>
    internal Value CreateCopy(bool copyData)
    {
        // With copyData, the copy holds the same data reference as this value. Without it, the
        // copy keeps only the name and type.
        var data = copyData ? _data : null;

        return new Value(_name, data, _type);
    }

    /// <summary>
    /// Internal method for overriding the value type. 
    /// </summary>
    internal void SetType(Type? type)
    {
        _type = type;
    }

    internal Value(string name, object? data, Type type)
    {
        _name = name;
        _data = data;
        _type = type;
    }

    /// <summary>
    /// Returns the name of this value.
    /// </summary>
    public string Name => _name;

    /// <summary>
    /// Returns or sets the data of the value, or null to indicate there is no data.
    /// </summary>
    /// <remarks>
    /// This property does not auto-convert from managed to unmanaged C++ objects.
    /// For conversion, use <see cref="DataObj"/>.
    /// </remarks>
    public object? Data
    {
        // Raw storage with no conversion. DataObj converts on both read and write.
        get => _data;
        set => _data = value;
    }

    /// <summary>
    /// Returns or sets the data values in the same way as <see cref="Data"/>
    /// and additionally auto-converts between unmanaged and managed types.
    /// </summary>
    /// <seealso cref="Data"/>
    public object? DataObj
    {
        get
        {
            try
            {
                // On read, a ConverterObject is unwrapped to its managed object.
                object? data = _data;
                if (data == null)
                    return null;
                else if (data is ConverterObject co)
                    return co.ToObject();
                return data;
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }
        set
        {
            try
            {
                // On write, a ConverterNative is converted to its native form. Everything else is
                // stored unchanged.
                object? data = value;
                if (data == null)
                    this._data = null;
                else if (data is ConverterNative cn)
                    this._data = cn.ToNative();
                else
                    this._data = data;
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }
    }

    /// <summary>
    /// Returns the name of the data type the value represents.
    /// </summary>
    public string? Type
    {
        get
        {
            try
            {
                var type = TypeClr;
                if (type == null)
                    return null;

                return Module1.TypeRawToName(Module1.GetTypeId(type), false);
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }
    }

    /// <summary>
    /// Returns the data type the element represents.
    /// </summary>
    /// <remarks>
    /// Do not use this method from VBA.
    /// </remarks>
    [ComVisible(false)]
    public Type? TypeClr
    {
        // Once data is set, its runtime type wins over the stored _type. For example, after
        // AddValueType("x", int), setting Data = "s" reports string.
        get
        {
            try
            {
                object? data = _data;
                if (data != null)
                    return data.GetType();
                return _type;
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }
    }

    /// <summary>
    /// TypeClr mapped to the integer type code of Module1.GetTypeId.
    /// </summary>
    internal int TypeRaw
    {
        get
        {
            try
            {
                return Module1.GetTypeId(TypeClr);
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }
    }

}

/// <summary>
/// Represents a set of values.
/// See <see cref="Value"/>.
/// </summary>
public class ValueSet : IEnumerable<Value>
{
    private Callback? _callback;
    private Object? _sync;
    private List<Value>? _items;

    /// <summary>
    /// _sync stays null for a read-write set. A non-null _sync marks the set as locked. Lookups are
    /// linear and case-insensitive.
    /// </summary>
    internal ValueSet(Callback callback)
    {
        _callback = callback;
        _items = new List<Value>();
    }

    /// <summary>
    /// Performs a case-insensitive lookup of a value (on this set, see also <see cref="ValueSet.FindValue"/>).
    /// </summary>
    /// <param name="obj">Accepts both an integer and a string name of a value.</param>
    public Value? this[object? obj] => IndexObjectToValue(obj);

    /// <summary>
    /// Performs a case-insensitive lookup of a value (on this set, see also <see cref="ValueSet.FindValue"/>).
    /// </summary>
    /// <param name="name">The name of the property.</param>
    [ComVisible(false)]
    public Value? this[string name]
    {
        get
        {
            try
            {
                var item = FindValue(name);
                // FindValue returns -1 for an unknown name, so the indexer gives null instead of
                // throwing.
                if (item >= 0)
                    return _items[item];
                return null;
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }
    }

    /// <summary>
    /// Finds a Value by index in the set.
    /// </summary>
    [ComVisible(false)]
    public Value this[int index]
    {
        get
        {
            var result = _items[index];
            GC.KeepAlive(this);
            return result;
        }
    }

    internal Value? IndexObjectToValue(object? obj)
    {
        try
        {
            if (obj == null)
                return null;

            if (obj.GetType() == typeof(string))
                return this[(string)obj];

            // A non-string index goes through Convert.ToInt32. An index outside 0..Count-1 throws
            // ArgumentOutOfRangeException.
            return _items[Convert.ToInt32(obj)];
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Returns the number of values this set contains.
    /// </summary>
    public int Count
    {
        get
        {
            var count = _items.Count;
            GC.KeepAlive(this);
            return count;
        }
    }

    /// <summary>
    /// Returns an enumerator over the values the set contains.
    /// </summary>
    public IEnumerable? EnumObj => new EnumWrapper(GetEnumerator());

    internal virtual Handles.HandleContext? GetLockedContext()
    {
        return null;
    }
    internal virtual long GetLockedContextData()
    {
        return 0;
    }

    internal Callback? GetCallback()
    {
        return _callback;
    }

    internal void ThrowIfLocked()
    {
        try
        {
            if (_sync != null)
                Module1.Error(Module1.MSG_ERR_VALUESET_READONLY);
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Adds a value with the given data.
    /// </summary>
    public void AddValue(string name, [Optional] object? data)
    {
        // The data is stored without ConverterNative conversion. AddValueObj performs that
        // conversion.
        AddValueCore(name, Module1.GetArgument(data), null);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Can't be used from VBA; see <see cref="AddValueObj"/>.
    /// </summary>
    /// <remarks>
    /// This property is not exposed to VBA to avoid confusion due to overloaded methods.
    /// </remarks>
    [ComVisible(false)]
    public void AddValue(string? name)
    {
        AddValueCore(name, null, null);
    }

    /// <summary>
    /// Adds a value and stores the given data object in it.
    /// Conversion on data is made to marshalable types.
    /// </summary>
    public void AddValueObj(string name, [Optional] object? data)
    {
        try
        {
            object? value = Module1.GetArgument(data);
            if (value is ConverterNative cn)
                value = cn.ToNative();
            AddValueCore(name, value, null);
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Adds a value and stores the given type as its type.
    /// Use this type to store type information while not storing any value as data,
    /// e.g. when defining schema.
    /// </summary>
    [ComVisible(false)]
    public void AddValueType(string name, Type? type)
    {
        AddValueCore(name, null, type);
    }

    public void AddValueType(string name, string? type)
    {
        AddValueCore(name, null, Module1.GetTypeById(Module1.TypeNameToRaw(type, true)));
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The checks run in this order: empty name, duplicate name, locked set. A duplicate in a
    /// locked set reports the duplicate. "Abc" and "ABC" count as duplicates.
    /// </summary>
    internal void AddValueCore(string? name, object? data, Type? type)
    {
        try
        {
            if (string.IsNullOrEmpty(name))
                Module1.Error(Module1.MSG_ERR_EMPTY_NAME);

            if (FindValue(name) >= 0)
                Module1.Error(Module1.MSG_ERR_ALREADY_EXISTS);

            if (_sync != null)
                Module1.Error(Module1.MSG_ERR_VALUESET_READONLY);

            _items.Add(new Value(name, data, type));
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Clears values the set contains.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (_sync != null)
                Module1.Error(Module1.MSG_ERR_VALUESET_READONLY);

            _items.Clear();
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Appends to the target without clearing it. It writes the target's list directly, so the
    /// target's lock check is not applied.
    /// </summary>
    internal void CopyValues(ValueSet values, bool copyData)
    {
        for (int i = 0; i < _items.Count; ++i)
        {
            values._items!.Add(_items[i].CreateCopy(copyData));
        }

        GC.KeepAlive(this);
    }

    /// <summary>
    /// For a locked set, this tries to enter _sync through valuesLock. If the lock is entered, the
    /// set's own locked context is returned, and valuesLock remains responsible for the lock.
    /// Otherwise, including when the set is unlocked, a new context is assigned and pointed at this
    /// set.
    /// </summary>
    internal long CreateContext(Handles.LockSync valuesLock, Handles.HandleContext context)
    {
        object? sync = _sync;
        if (sync != null)
        {
            valuesLock.TryEnter(sync);
            if (valuesLock.Entered)
            {
                GC.KeepAlive(this);
                return GetLockedContextData();
            }
        }

        context.AssignNew();
        HandleUtil.SetTarget(this, context.Data);
        long result = context.Data;
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Creates and returns a new copy of the given set. All values are copied and the new set is read-write.
    /// If copyData is false, only the values are copied and their data is set to null.
    /// </summary>
    public ValueSet? CreateCopy(bool copyData)
    {
        try
        {
            var result = new ValueSet(_callback);

            CopyValues(result, copyData);

            return result;
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Creates and returns a new read-only copy of the given set.
    /// Values are copied without their data.
    /// </summary>
    public ValueSet? CreateLocked()
    {
        // The local context is disposed on every path, including failures. The result's context
        // takes it through AssignBorrow before that happens.
        Handles.HandleContext? context = null;
        try
        {
            ValueSetLocked result = new ValueSetLocked(_callback);

            // Values are copied before _sync is set, because any add after the set is locked would
            // be rejected.
            CopyValues(result, false);

            context = new Handles.HandleContext();
            context.AssignNew();
            HandleUtil.SetTarget(result, context.Data);
            result._sync = new object();

            result.GetLockedContext().AssignBorrow(context);
            GC.KeepAlive(this);
            return result;
        }
        finally
        {
            context?.Dispose();
        }
    }

    /// <summary>
    /// Deletes the value with the given name.
    /// </summary>
    public void DeleteValue(string name)
    {
        try
        {
            if (_sync != null)
                Module1.Error(Module1.MSG_ERR_VALUESET_READONLY);

            // The name must exist. Otherwise FindValue returns -1 and RemoveAt throws
            // ArgumentOutOfRangeException.
            _items.RemoveAt(FindValue(name));
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Searches for the given value with the given name and returns its zero-base index.
    /// </summary>
    public int FindValue(string name)
    {
        // Linear scan that returns the first case-insensitive match, or -1 if there is none. A
        // null name matches nothing unless a stored name is null.
        for (int i = 0; i < _items.Count; i++)
        {
            if (string.Equals(_items[i].Name, name, StringComparison.InvariantCultureIgnoreCase))
                return i;
        }
        GC.KeepAlive(this);
        return -1;
    }

    /// <summary>
    /// Retrieves the names of the value currently stored in this value set.
    /// </summary>
    public string[]? GetValueNames()
    {
        // An empty set returns null, not an empty array.
        if (_items.Count <= 0)
        {
            GC.KeepAlive(this);
            return null;
        }

        var names = new string[_items.Count];

        for (int i = 0; i < _items.Count; i++)
        {
            names[i] = _items[i].Name;
        }

        GC.KeepAlive(this);
        return names;
    }

    /// <summary>
    /// Returns true if the set has a matching _item with the given name, false otherwise.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public bool HasValue(string name)
    {
        return FindValue(name) >= 0;
    }

    public virtual IEnumerator<Value> GetEnumerator()
    {
        var result = _items.GetEnumerator();
        GC.KeepAlive(this);
        return result;
    }

    public virtual IEnumerator GetEnumeratorExpl()
    {
        return GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumeratorExpl();
    }
}

/// <summary>
/// See <see cref="ValueSet"/>.
/// </summary>
[DefaultMember("Item")]
partial class ValueSetLocked : ValueSet, IDisposable
{
    /// <summary>
    /// Holds the context that CreateLocked fills through AssignBorrow. Dispose releases it.
    /// </summary>
    readonly Handles.HandleContext _context;

    internal override Handles.HandleContext GetLockedContext()
    {
        return _context;
    }
    internal override long GetLockedContextData()
    {
        long result = _context.Data;
        GC.KeepAlive(this);
        return result;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _context.Dispose();
        }
    }
}

#endregion
