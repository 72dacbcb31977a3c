using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Wrappers;

namespace Callaren;

#region Properties

/// <summary>
/// Contains information about a given property.
/// </summary>
public class Property
{
    /// <summary>
    /// The name is fixed at construction. Data and tag change only together through SetDataTag, so
    /// the tag always describes the current data.
    /// </summary>
    private readonly string _name;
    private string _data;
    private int _tag;

    internal void SetDataTag(string data, int tag)
    {
        _data = data;
        _tag = tag;
    }
    internal Property(string name, string data, int tag)
    {
        _name = name;
        _data = data;
        _tag = tag;
    }

    /// <summary>
    /// Returns the name of the property.
    /// </summary>
    public string Name => _name;

    /// <summary>
    /// Returns the data of the property, as a string.
    /// </summary>
    public string Data => _data;

    internal int Tag => _tag;
}

#endregion

#region Classes

/// <summary>
/// Represents a set of named properties.
/// </summary>
public partial class PropertySet : IEnumerable<Property>
{
    /// <summary>
    /// _items keeps insertion order for indexed access and enumeration. _names gives lookup by
    /// name. Every add and delete must update both.
    /// </summary>
    private readonly Callback? _callback;
    private readonly List<Property> _items;
    private readonly Dictionary<string, Property> _names;

    /// <summary>
    /// Records how the data string was produced. Literal marks "true"/"false", Number marks a
    /// formatted double, String marks text, Vector marks a point, and Object marks nested set JSON.
    /// TagInvalid is never assigned here.
    /// </summary>
    internal const int TagInvalid = 0;
    internal const int TagLiteral = 1;
    internal const int TagNumber = 2;
    internal const int TagString = 3;
    internal const int TagVector = 4;
    internal const int TagObject = 5;

    internal PropertySet(Callback? callback)
    {
        _callback = callback;
        _items = new List<Property>();
        // Names are compared case-insensitively with the invariant culture. Setting "WIDTH" after
        // "Width" updates the existing property, which keeps its original spelling.
        _names = new Dictionary<string, Property>(StringComparer.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Performs a case-insensitive lookup of a property.
    /// </summary>
    /// <param name="obj">Accepts both an integer and a string name of a property.</param>
    public Property? this[object? obj] => IndexObjectToProperty(obj);

    /// <summary>
    /// Performs a case-insensitive lookup of a property.
    /// </summary>
    /// <remarks>
    /// This property is not exposed to VBA to avoid confusion due to default enumerator.
    /// </remarks>
    /// <param name="name">The name of the property.</param>
    [ComVisible(false)]
    public Property? this[string name]
    {
        get
        {
            // An unknown name returns null rather than throwing.
            if (_names.TryGetValue(name, out var prop))
            {
                GC.KeepAlive(this);
                return prop;
            }

            return null;
        }
    }

    /// <summary>
    /// Performs an indexed lookup of a property.
    /// </summary>
    /// <remarks>
    /// This property is not exposed to VBA to avoid confusion due to default enumerator.
    /// </remarks>
    [ComVisible(false)]
    public Property this[int index]
    {
        get
        {
            var result = _items[index];

            GC.KeepAlive(this);
            return result;
        }
    }

    /// <summary>
    /// A string is looked up by name. Anything else goes through Convert.ToInt32 and is used as a
    /// position. For example, 2.5 rounds to 2. A value that cannot be converted throws, and an
    /// index outside 0..Count-1 throws ArgumentOutOfRangeException.
    /// </summary>
    internal Property? IndexObjectToProperty(object? obj)
    {
        try
        {
            if (obj == null)
                return null;

            if (obj.GetType() == typeof(string))
                return this[(string)obj];

            return _items[Convert.ToInt32(obj)];
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Returns the number of properties this set contains.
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
    /// Returns an enumerator over the properties the set contains.
    /// </summary>
    public IEnumerable? EnumObj => new EnumWrapper(GetEnumerator());

    /// <summary>
    /// Clears properties the set contains.
    /// </summary>
    public void Clear()
    {
        _items.Clear();
        _names.Clear();
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Deletes the property with the given name.
    /// </summary>
    public void DeleteProperty(string name)
    {
        try
        {
            // A null or empty name is rejected. An unknown name is ignored.
            if (string.IsNullOrEmpty(name))
                Module1.Error(Module1.MSG_ERR_EMPTY_NAME);

            if (_names.TryGetValue(name, out Property? prop))
            {
                _names.Remove(name);
                // List.Remove finds the entry by reference, because Property does not override
                // Equals.
                _items.Remove(prop);
            }
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Returns the data of the given property as a string.
    /// If the property isn't found, returns an empty string.
    /// </summary>
    public string GetProperty(string name)
    {
        Property? prop;

        // A missing property returns "". Because null data is stored as "", a missing property
        // cannot be told apart from one set to null or "".
        if (_names.TryGetValue(name, out prop))
        {
            var result = prop.Data;
            GC.KeepAlive(this);
            return result;
        }

        GC.KeepAlive(this);
        return "";
    }

    /// <summary>
    /// Sets the data of the property with the given name.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <param name="data">Data to assign, typed.</param>
    [ComVisible(false)]
    public void SetProperty(string name, PropertySet data)
    {
        // A nested set is stored as its JSON text with the Object tag.
        SetPropertyCore(name, data.ToJson(), TagObject);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Sets the data of the property with the given name.
    /// </summary>
    /// <remarks>
    /// This property is not exposed to VBA to avoid confusion due to overloaded methods.
    /// </remarks>
    /// <param name="name">The name of the property.</param>
    /// <param name="data">Data to assign.</param>
    [ComVisible(false)]
    public void SetProperty(string name, string? data)
    {
        SetPropertyCore(name, data, TagString);
    }

    /// <summary>
    /// Sets the data of the property with the given name.
    /// </summary>
    /// <remarks>
    /// This property is not exposed to VBA to avoid confusion due to overloaded methods.
    /// </remarks>
    /// <param name="name">The name of the property.</param>
    /// <param name="data">Data to assign.</param>
    [ComVisible(false)]
    public void SetProperty(string name, double data)
    {
        SetPropertyCore(name, data.ToString(CultureInfo.InvariantCulture), TagNumber);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Sets the data of the property with the given name.
    /// </summary>
    /// <remarks>
    /// This property is not exposed to VBA to avoid confusion due to overloaded methods.
    /// </remarks>
    /// <param name="name">The name of the property.</param>
    /// <param name="data">Data to assign.</param>
    [ComVisible(false)]
    public void SetProperty(string name, bool data)
    {
        // Booleans are stored as lowercase "true" or "false".
        SetPropertyCore(name, data ? "true" : "false", TagLiteral);
    }

    /// <summary>
    /// An existing name keeps its position in _items, and only its data and tag change. A new name
    /// is appended at the end.
    /// </summary>
    internal void SetPropertyCore(string name, string? data, int tag)
    {
        try
        {
            if (string.IsNullOrEmpty(name))
                Module1.Error(Module1.MSG_ERR_EMPTY_NAME);

            // Null data is stored as "", so Data is never null.
            if (data == null)
            {
                data = "";
            }

            if (_names.TryGetValue(name, out Property? prop))
            {
                prop.SetDataTag(data, tag);
            }
            else
            {
                prop = new Property(name, data, tag);
                _items.Add(prop);
                _names.Add(name, prop);
            }
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Sets the data of the property with the given name.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <param name="data">Point to assign.</param>
    public void SetProperty<T>(string name, Point<T> data)
    {
        SetPropertyCore(name, data.ToString(), TagVector);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Sets the data of the property with the given name.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <param name="data">Point3 to assign.</param>
    public void SetProperty<T>(string name, Point3<T> data)
    {
        SetPropertyCore(name, data.ToString(), TagVector);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Sets the data of the property with the given name.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <param name="data">Point4 to assign.</param>
    public void SetProperty<T>(string name, Point4<T> data)
    {
        SetPropertyCore(name, data.ToString(), TagVector);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Sets the data of the property with the given name.
    /// </summary>
    /// <param name="name">The name of the property.</param>
    /// <param name="obj">Data to assign.</param>
    public void SetProperty(string name, object? obj)
    {
        try
        {
            // A ConverterObject is unwrapped first, so the type checks below see the managed
            // value.
            object? value = obj;
            if (value is ConverterObject co)
                value = co.ToObject();

            // A null value has no type and falls through to the numeric branch, which reads it as 0.
            var valueType = value?.GetType();

            // Types are matched exactly. Subclasses of the listed types fall through to the
            // numeric branch.
            if (valueType == typeof(bool))
                SetPropertyCore(name, (bool)value ? "true" : "false", TagLiteral);
            else if (valueType == typeof(string))
                SetPropertyCore(name, (string)value, TagString);
            else if (valueType == typeof(PointWrapper))
                SetPropertyCore(name, value.ToString()!, TagVector);
            else if (valueType == typeof(Point3Wrapper))
                SetPropertyCore(name, value.ToString()!, TagVector);
            else if (valueType == typeof(Point4Wrapper))
                SetPropertyCore(name, value.ToString()!, TagVector);
            else if (valueType == typeof(PropertySet))
                SetPropertyCore(name, ((PropertySet)value).ToJson(), TagObject);
            else
            {
                // At this point we assume that argument is a number
                SetPropertyCore(name, Convert.ToDouble(value).ToString(CultureInfo.InvariantCulture), TagNumber);
            }
        }
        finally
        {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Returns the set as a JSON object. Text is quoted; numbers, literals, vectors and nested sets
    /// are already in their JSON form.
    /// </summary>
    internal string ToJson()
    {
        var serializer = new JavaScriptSerializer();
        var builder = new StringBuilder("{");
        foreach (var prop in _items)
        {
            if (builder.Length > 1)
                builder.Append(',');
            builder.Append(serializer.Serialize(prop.Name)).Append(':');
            builder.Append(prop.Tag == TagString ? serializer.Serialize(prop.Data) : prop.Data);
        }
        GC.KeepAlive(this);
        return builder.Append('}').ToString();
    }

    /// <summary>
    /// Sets the properties of a JSON object. A value of no property kind (null, a list that is not
    /// a vector of 2 to 4 numbers) fails when strict, otherwise it is kept as its text.
    /// </summary>
    internal void SetPropertiesParse(string packed, bool strict)
    {
        var serializer = new JavaScriptSerializer();
        foreach (var pair in serializer.Deserialize<Dictionary<string, object>>(packed))
        {
            var data = pair.Value;
            if (data is bool literal)
                SetPropertyCore(pair.Key, literal ? "true" : "false", TagLiteral);
            else if (data is string text)
                SetPropertyCore(pair.Key, text, TagString);
            else if (data is int || data is long || data is decimal || data is double)
                SetPropertyCore(pair.Key, Convert.ToDouble(data).ToString(CultureInfo.InvariantCulture), TagNumber);
            else if (data is Dictionary<string, object>)
                SetPropertyCore(pair.Key, serializer.Serialize(data), TagObject);
            else if (data is ArrayList list && list.Count >= 2 && list.Count <= 4 && list.ToArray().All(v => v is int || v is long || v is decimal))
                SetPropertyCore(pair.Key, serializer.Serialize(data), TagVector);
            else if (strict)
                Module1.Error(Module1.qc);
            else
                SetPropertyCore(pair.Key, serializer.Serialize(data), TagString);
        }
        GC.KeepAlive(this);
    }

    /// <summary>
    /// This uses the List enumerator, so adding or removing properties during enumeration makes the
    /// next MoveNext throw InvalidOperationException.
    /// </summary>
    public virtual IEnumerator<Property> GetEnumerator()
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

#endregion
