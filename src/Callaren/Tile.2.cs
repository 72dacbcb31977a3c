/*
 * Builds tiles and keeps named properties and values. A TileBuilder starts a tile from a size and
 * type, or from an existing Tile. It wraps the tile's flat value and mask arrays in bounds-checked
 * pixel accessors, picked by element type and component count, and packs the result into a new
 * Tile on EndTile. PropertySet keeps string data with a tag that records how each value was
 * written, reachable by position or by case-insensitive name. ValueSet keeps named values in
 * insertion order; a locked copy from CreateLocked carries a handle context and refuses add, clear
 * and delete. Sequence hands out its value sets and releases its handles on Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Callaren
{
	/// <summary>
	/// Holds at most one tile in progress. StartTile or StartTileCopy must run before Pixels,
	/// PixelObjs or PixelMissingMasks have anything behind them. Starting again replaces the
	/// current tile without packing it.
	/// </summary>
	public class TileBuilder : IDisposable
	{
		//
		// public PixelSetMask, PixelSetNumber<T>, PixelSetObject, PixelSetPoint<T>,
		//     PixelSet<T>, PixelSetWrapper
		//
		public class PixelSetMask : PixelSet<bool>
		{
			/// <summary>
			/// Width and height are copied from the descriptor. The mask array is the descriptor's
			/// own array cast to byte[], not a copy, so writes land directly in it.
			/// </summary>
			private Int32 _cx;
			private Int32 _cy;
			private byte[] _masks;

			internal PixelSetMask(TileDesc desc)
			{
				_cx = desc._cx;
				_cy = desc._cy;
				_masks = (byte[])desc._masks;
			}

			public virtual bool this[int x, int y]
			{
				// Masks are stored row-major: in a 4-wide tile, (1, 2) reads index 4 * 2 + 1 = 9.
				// Out-of-range coordinates go to Interop.ThrowError with Result.Parameter before
				// the array is indexed. Any nonzero byte reads as true.
				[return: MarshalAs(UnmanagedType.U1)]
				get
				{
					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					bool v = (_masks[cx * y + x] != 0);
					GC.KeepAlive(this);

					return v;
				}
				[param: MarshalAs(UnmanagedType.U1)]
				set
				{
					// True is stored as 255 and false as 0, so the getter's nonzero test reads
					// back exactly what was written.
					byte mask;
					if (value == false)
						mask = byte.MinValue;
					else
						mask = byte.MaxValue;

					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					_masks[cx * y + x] = mask;
				}
			}

			/// <summary>
			/// Object-typed access for PixelSetObject callers. SetPixel unboxes to bool, so a boxed
			/// value of any other type throws InvalidCastException, and null throws
			/// NullReferenceException.
			/// </summary>
			public virtual object GetPixel(Int32 x, Int32 y)
			{
				return this[x, y];
			}
			public virtual void SetPixel(Int32 x, Int32 y, object value)
			{
				this[x, y] = (bool)value;
			}
		}

		/// <summary>
		/// Accessor for one-component pixels. Each pixel is one T in the descriptor's values array,
		/// indexed row-major with the same bounds check as the mask accessor.
		/// </summary>
		public class PixelSetNumber<T> : PixelSet<T>
		{
			private Int32 _cx;
			private Int32 _cy;
			private T[] _values;

			public virtual T this[int x, int y]
			{
				get
				{
					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					T v = _values[cx * y + x];
					GC.KeepAlive(this);

					return v;
				}
				set
				{
					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					_values[cx * y + x] = value;
				}
			}

			internal PixelSetNumber(TileDesc desc)
			{
				_cx = desc._cx;
				_cy = desc._cy;
				_values = (T[])desc._values;
			}

			public virtual object GetPixel(Int32 x, Int32 y)
			{
				return this[x, y];
			}
			public virtual void SetPixel(Int32 x, Int32 y, object value)
			{
				this[x, y] = Converter.ObjectToBuiltInNumber<T>(value);
			}
		}

		/// <summary>
		/// Accessor for two-component pixels. Point&lt;T&gt;.GetAt and SetAt receive the pixel
		/// number cx * y + x; those methods turn it into positions in the values array.
		/// </summary>
		public class PixelSetPoint<T> : PixelSet<Point<T>>
		{
			private Int32 _cx;
			private Int32 _cy;
			private T[] _values;

			public virtual Point<T> this[int x, int y]
			{
				get
				{
					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					Point<T> p = Point<T>.GetAt(_values, cx * y + x);
					GC.KeepAlive(this);

					return p;
				}
				set
				{
					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					Point<T>.SetAt(_values, cx * y + x, value);
				}
			}

			internal PixelSetPoint(TileDesc desc)
			{
				_cx = desc._cx;
				_cy = desc._cy;
				_values = (T[])desc._values;
			}

			/// <summary>
			/// Reads box the point through ToObject, and writes rebuild it with
			/// Point&lt;T&gt;.FromObject. GetPixel and SetPixel therefore exchange the object form,
			/// not the Point&lt;T&gt; struct.
			/// </summary>
			public virtual object GetPixel(Int32 x, Int32 y)
			{
				Point<T> p = this[x, y];
				return p.ToObject();
			}
			public virtual void SetPixel(Int32 x, Int32 y, object value)
			{
				Point<T> p = Point<T>.FromObject(value);
				this[x, y] = p;
			}
		}

		/// <summary>
		/// Same layout and bounds check for three-component pixels, read and written through
		/// Point3&lt;T&gt;.GetAt and SetAt.
		/// </summary>
		public class PixelSetPoint3<T> : PixelSet<Point3<T>>
		{
			private Int32 _cx;
			private Int32 _cy;
			private T[] _values;

			public virtual Point3<T> this[int x, int y]
			{
				get
				{
					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					Point3<T> p = Point3<T>.GetAt(_values, cx * y + x);
					GC.KeepAlive(this);

					return p;
				}
				set
				{
					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					Point3<T>.SetAt(_values, cx * y + x, value);
				}
			}

			internal PixelSetPoint3(TileDesc desc)
			{
				_cx = desc._cx;
				_cy = desc._cy;
				_values = (T[])desc._values;
			}

			public virtual object GetPixel(Int32 x, Int32 y)
			{
				Point3<T> p = this[x, y];
				return p.ToObject();
			}
			public virtual void SetPixel(Int32 x, Int32 y, object value)
			{
				Point3<T> p = Point3<T>.FromObject(value);
				this[x, y] = p;
			}
		}

		/// <summary>
		/// Same layout and bounds check for four-component pixels, read and written through
		/// Point4&lt;T&gt;.GetAt and SetAt.
		/// </summary>
		public class PixelSetPoint4<T> : PixelSet<Point4<T>>
		{
			private Int32 _cx;
			private Int32 _cy;
			private T[] _values;

			public virtual Point4<T> this[int x, int y]
			{
				get
				{
					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					Point4<T> p = Point4<T>.GetAt(_values, cx * y + x);
					GC.KeepAlive(this);

					return p;
				}
				set
				{
					Int32 cx = _cx;
					if ((x < 0) || (x >= cx) || (y < 0) || (y >= _cy))
						Interop.ThrowError(Result.Parameter);

					Point4<T>.SetAt(_values, cx * y + x, value);
				}
			}

			internal PixelSetPoint4(TileDesc desc)
			{
				_cx = desc._cx;
				_cy = desc._cy;
				_values = (T[])desc._values;
			}

			public virtual object GetPixel(Int32 x, Int32 y)
			{
				Point4<T> p = this[x, y];
				return p.ToObject();
			}
			public virtual void SetPixel(Int32 x, Int32 y, object value)
			{
				Point4<T> p = Point4<T>.FromObject(value);
				this[x, y] = p;
			}
		}

		/// <summary>
		/// Non-generic view that every pixel accessor implements, so callers can read and write
		/// pixels without knowing the element type. PixelSet&lt;T&gt; adds a typed indexer on top.
		/// </summary>
		public interface PixelSetObject
		{
			object GetPixel(Int32 x, Int32 y);
			void SetPixel(Int32 x, Int32 y, object value);
		}
		public interface PixelSet<T> : PixelSetObject
		{
			T this[int x, int y] { get; set; }
		}

		/// <summary>
		/// Adapts any PixelSetObject to an object-typed indexer. Every access forwards to the
		/// wrapped set's GetPixel or SetPixel, so bounds checks and conversions are those of the
		/// wrapped accessor.
		/// </summary>
		public class PixelSetWrapper : PixelSet<Object>
		{
			private PixelSetObject _items;

			internal PixelSetWrapper(PixelSetObject items)
			{
				_items = items;
			}

			public virtual object this[int x, int y]
			{
				get
				{
					return _items.GetPixel(x, y);
				}
				set
				{
					_items.SetPixel(x, y, value);
				}
			}

			public virtual object GetPixel(Int32 x, Int32 y)
			{
				return this[x, y];
			}
			public virtual void SetPixel(Int32 x, Int32 y, object value)
			{
				this[x, y] = value;
			}
		}

		//
		// private _callback, _desc, _pixelSet, _pixelSetMasks
		//

		Wrappers.Callback _callback;
		/// <summary>
		/// Descriptor of the tile in progress. It is null before the first start and after EndTile,
		/// and Width, Height, Type, TypeClr and EndTile all test for that.
		/// </summary>
		TileDesc _desc;
		/// <summary>
		/// Typed accessor over the descriptor's values. It is null when the values array is not one
		/// of the ten element types CreatePixelSet handles.
		/// </summary>
		PixelSetObject _pixelSet;
		PixelSetMask _pixelSetMasks;

		private static
		PixelSetObject CreatePixelSetPartial<T>(TileDesc desc)
		{
			// Component count decides the accessor shape: 2, 3 and 4 pick the point accessors, and
			// every other count, 1 included, falls to the scalar accessor.
			switch (Converter.ObjToComponentsFromType(desc._type)) {
			default:
				return new PixelSetNumber<T>(desc);
			case 2:
				return new PixelSetPoint<T>(desc);
			case 3:
				return new PixelSetPoint3<T>(desc);
			case 4:
				return new PixelSetPoint4<T>(desc);
			}
		}
		private static
		PixelSetObject CreatePixelSet(TileDesc desc)
		{
			// Dispatch is on the runtime array type the descriptor holds; for example, a Single[]
			// selects the Single accessors. Any other array type returns null, which leaves Pixels
			// null and makes PixelObjs wrap null.
			Type valuesType = desc._values.GetType();
			if (valuesType == typeof(Single[]))
				return CreatePixelSetPartial<Single>(desc);
			if (valuesType == typeof(Double[]))
				return CreatePixelSetPartial<Double>(desc);
			if (valuesType == typeof(SByte[]))
				return CreatePixelSetPartial<SByte>(desc);
			if (valuesType == typeof(Byte[]))
				return CreatePixelSetPartial<Byte>(desc);
			if (valuesType == typeof(Int16[]))
				return CreatePixelSetPartial<Int16>(desc);
			if (valuesType == typeof(UInt16[]))
				return CreatePixelSetPartial<UInt16>(desc);
			if (valuesType == typeof(Int32[]))
				return CreatePixelSetPartial<Int32>(desc);
			if (valuesType == typeof(UInt32[]))
				return CreatePixelSetPartial<UInt32>(desc);
			if (valuesType == typeof(Int64[]))
				return CreatePixelSetPartial<Int64>(desc);
			if (valuesType == typeof(UInt64[]))
				return CreatePixelSetPartial<UInt64>(desc);
			return null;
		}

		internal TileBuilder(Wrappers.Callback callback)
		{
			_callback = callback;
		}

		/// <summary>
		/// Width and Height read 0 while no tile is in progress.
		/// </summary>
		public int Width {
			get {
				TileDesc desc = _desc;
				return desc != null ? desc._cx : 0;
			}
		}
		public int Height {
			get {
				TileDesc desc = _desc;
				return desc != null ? desc._cy : 0;
			}
		}
		/// <summary>
		/// The type text is derived from the descriptor's integer type code and is null while no
		/// tile is in progress.
		/// </summary>
		public string Type
		{
			get {
				TileDesc desc = _desc;
				string value = (desc != null) ?
					Converter.ObjToStringFromType(desc._type, true) : null;
				GC.KeepAlive(this);
				return value;
			}
		}
		[ComVisible(false)]
		public Type TypeClr
		{
			get {
				TileDesc desc = _desc;
				Type type = null;
				if (desc != null)
					type = Converter.ObjToBuiltInFromType(desc._type);
				GC.KeepAlive(this);
				return type;
			}
		}
		[ComVisible(false)]
		public PixelSetObject Pixels
		{
			get {
				return _pixelSet;
			}
		}
		/// <summary>
		/// Each read creates a new wrapper, but all of them share the same underlying accessor.
		/// </summary>
		public PixelSetWrapper PixelObjs
		{
			get {
				return new PixelSetWrapper(_pixelSet);
			}
		}
		public PixelSetMask PixelMissingMasks
		{
			get {
				return _pixelSetMasks;
			}
		}

		/// <summary>
		/// Both StartTile overloads turn their type argument into the same integer type code, then
		/// hand it to StartTileCore.
		/// </summary>
		[ComVisible(false)]
		public void StartTile(Int32 width, Int32 height, Type type)
		{
			StartTileCore(width, height, Converter.BuiltInToObjFromType(type));
			GC.KeepAlive(this);
		}
		public void StartTile(Int32 width, Int32 height, string type)
		{
			StartTileCore(width, height,
				Converter.
				ObjFromString(type, true /* throwIfInvalid */));
			GC.KeepAlive(this);
		}
		/// <summary>
		/// A negative type code is reported before any state changes. After that, the descriptor,
		/// typed accessor and mask accessor are replaced together so they describe the same new
		/// tile.
		/// </summary>
		internal void StartTileCore(Int32 width, Int32 height, Int32 type)
		{
			if (type < 0)
				Interop.ThrowError(Result.InvalidType);

			TileDesc desc = new TileDesc(_callback, width, height, type);
			_desc = desc;
			_pixelSet = CreatePixelSet(desc);
			_pixelSetMasks = new PixelSetMask(_desc);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// A non-Tile argument becomes null through the as cast, and StartTileCopyCore reports it
		/// as a Parameter error.
		/// </summary>
		public void StartTileCopy(object tile)
		{
			StartTileCopyCore(tile as Tile);
		}
		[ComVisible(false)]
		public void StartTileCopy(Tile tile)
		{
			StartTileCopyCore(tile);
		}
		internal void StartTileCopyCore(Tile tile)
		{
			if (tile == null)
				Interop.ThrowError(Result.Parameter);
			// Size and type come from the source tile's data rather than from arguments. The
			// accessors are then rebuilt exactly as in StartTileCore.
			TileDesc desc =
				new TileDesc(_callback, tile.GetData());
			_desc = desc;
			_pixelSet = CreatePixelSet(desc);
			_pixelSetMasks = new PixelSetMask(_desc);
		}

		/// <summary>
		/// Returns null when no tile is in progress. Otherwise the descriptor is packed into bytes
		/// and then dropped, so a second EndTile returns null until another start. Only _desc is
		/// cleared.
		/// </summary>
		public Tile EndTile()
		{
			TileDesc desc = _desc;
			if (desc == null)
				return null;

			byte[] data = desc.Pack();
			_desc = null;

			return new Tile(_callback, data);
		}

		//
		// Dispose(bool) dispose-visible members
		//

		protected virtual void Dispose(
			[MarshalAs(UnmanagedType.U1)]
			bool disposing)
		{
		}
		/// <summary>
		/// Dispose(bool) does nothing in this class, but subclasses can override it.
		/// SuppressFinalize then skips finalization for this object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// The name is fixed at construction. Data and tag change together through SetDataTag, so an
	/// update keeps the property's place in its set.
	/// </summary>
	public class Property
	{
		//
		// private _name, _data, _tag
		//

		private string _name;
		private string _data;
		private int _tag;

		//
		// internal SetDataTag(string, int)
		//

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

		//
		// public read-only { Name, Data }
		//

		public string Name {
			get {
				return _name;
			}
		}
		public string Data {
			get {
				return _data;
			}
		}

		//
		// internal read-only Tag
		//

		internal int Tag {
			get {
				return _tag;
			}
		}
	}

	public partial class PropertySet : IEnumerable<Property>
	{
		/// <summary>
		/// Tags record how Data was written: TagLiteral for "true" or "false", TagNumber for
		/// invariant-culture numbers, TagString for raw text, TagVector for point text, TagObject
		/// for JSON. None of the setters here assign TagInvalid.
		/// </summary>
		private const int TagInvalid = 0;
		private const int TagLiteral = 1;
		private const int TagNumber = 2;
		private const int TagString = 3;
		private const int TagVector = 4;
		private const int TagObject = 5;

		//
		// private _callback, _items, _names
		//

		private Wrappers.Callback _callback;
		/// <summary>
		/// _items keeps insertion order for index access and enumeration. _names maps each name to
		/// the same Property object, ignoring case under the invariant culture. Both must change
		/// together.
		/// </summary>
		private List<Property> _items;
		private Dictionary<string, Property> _names;

		//
		// internal PropertySet(Wrappers.Callback)
		//

		internal PropertySet(Wrappers.Callback callback)
		{
			_callback = callback;
			_items = new List<Property>();
			 _names = new Dictionary<string, Property>(
				StringComparer.InvariantCultureIgnoreCase);
		}

		public Property this[object obj] {
			get {
				return IndexObjectToProperty(obj);
			}
		}
		/// <summary>
		/// A missing name gives null. A null name makes Dictionary.TryGetValue throw
		/// ArgumentNullException.
		/// </summary>
		public Property this[string name] {
			[ComVisible(false)]
			get {
				Property p = null;
				if (_names.TryGetValue(name, out p))
					return p;
				else
					return null;
			}
		}
		/// <summary>
		/// The index goes straight to the list, so an out-of-range value throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public Property this[int index] {
			[ComVisible(false)]
			get {
				return _items[index];
			}
		}

		internal Property IndexObjectToProperty(object obj)
		{
			Property p = null;
			if (obj == null)
				return null;

			// Strings are treated as names. Any other type goes through Convert.ToInt32 and is
			// used as a position, so a double 2.6 selects index 3. A value that is not convertible
			// throws InvalidCastException.
			switch (Type.GetTypeCode(obj.GetType())) {
			default:
				int index = Convert.ToInt32(obj);
				return _items[index];
			case TypeCode.String:
				string name = (string)obj;
				p = null;
				if (_names.TryGetValue(name, out p))
					return p;
				else
					return null;
			}
		}

		//
		// public read-only { Count, EnumObj }
		//

		public int Count {
			get {
				return _items.Count;
			}
		}
		public IEnumerable EnumObj {
			get {
				return new EnumWrapper(GetEnumerator());
			}
		}

		//
		// public { Clear(), DeleteProperty(string),
		//      GetProperty(string) -> string }
		//

		public void Clear()
		{
			_items.Clear();
			_names.Clear();
		}
		public void DeleteProperty(string name)
		{
			Property p = null;
			// A null or empty name is reported as Invalid. An unknown name is ignored. A known one
			// is removed from both the dictionary and the list; the list match is on the same
			// Property object, since Property does not override Equals.
			if (String.IsNullOrEmpty(name))
				Interop.ThrowError(Result.Invalid);

			p = null;
			if (_names.TryGetValue(name, out p)) {
				_names.Remove(name);
				_items.Remove(p);
			}
			GC.KeepAlive(this);
		}
		/// <summary>
		/// Unlike the name indexer, a missing name yields an empty string rather than null. A
		/// missing property and one set to an empty string therefore look the same here.
		/// </summary>
		public string GetProperty(string name)
		{
			Property p = null;
			if (_names.TryGetValue(name, out p))
				return p.Data;
			else
				return "";
		}

		//
		// public SetProperty(string, any/string/double/bool/PropertySet)
		//

		public void SetProperty(string name, object obj)
		{
			string data;
			if (obj == null) {
				obj = null;
			} else {
				// A ConverterObject is unwrapped to its plain object form first, so the type tests
				// below see the unwrapped value.
				ConverterObject conv = obj as ConverterObject;
				if (conv != null)
					obj = conv.ToObject();
			}

			// Each branch stores the value as text with a tag saying how to read it back: bools as
			// "true"/"false", points as their string form, property sets as JSON, anything else,
			// null too, converted to double.
			Type type = obj?.GetType();
			if (type == typeof(bool)) {
				if ((bool)obj)
					data = "true";
				else
					data = "false";
				SetPropertyCore(name, data, TagLiteral);
			} else if (type == typeof(string)) {
				SetPropertyCore(name, (string)obj, TagString);
			} else if (type == typeof(PointWrapper)) {
				SetPropertyCore(name, obj.ToString(), TagVector);
			} else if (type == typeof(Point3Wrapper)) {
				SetPropertyCore(name, obj.ToString(), TagVector);
			} else if (type == typeof(Point4Wrapper)) {
				SetPropertyCore(name, obj.ToString(), TagVector);
			} else if (type == typeof(PropertySet)) {
				SetPropertyCore(name, ((PropertySet)obj).ToJson(), TagObject);
			} else {
				double val = Convert.ToDouble(obj);
				SetPropertyCore(name, val.ToString(CultureInfo.InvariantCulture), TagNumber);
			}
			GC.KeepAlive(this);
		}
		[ComVisible(false)]
		public void SetProperty(string name, PropertySet data)
		{
			// A null PropertySet makes ToJson throw NullReferenceException before anything is
			// stored.
			SetPropertyCore(name, data.ToJson(), TagObject);
		}

		public void SetProperty<T>(string name, Point4<T> data)
		{
			SetPropertyCore(name, data.ToString(), TagVector);
		}
		public void SetProperty<T>(string name, Point3<T> data)
		{
			SetPropertyCore(name, data.ToString(), TagVector);
		}
		public void SetProperty<T>(string name, Point<T> data)
		{
			SetPropertyCore(name, data.ToString(), TagVector);
		}

		[ComVisible(false)]
		public void SetProperty(string name, string data)
		{
			SetPropertyCore(name, data, TagString);
		}

		[ComVisible(false)]
		public void SetProperty(string name, double data)
		{
			SetPropertyCore(name, data.ToString(CultureInfo.InvariantCulture), TagNumber);
		}

		[ComVisible(false)]
		public void SetProperty(string name,
			[MarshalAs(UnmanagedType.U1)] bool data)
		{
			string value;
			if (data)
				value = "true";
			else
				value = "false";
			SetPropertyCore(name, value, TagLiteral);
		}

		internal void SetPropertyCore(string name, string data, int tag)
		{
			Property p = null;
			// The name is checked first, then null data becomes an empty string, so Data is never
			// null. An existing name, matched ignoring case, is updated in place and keeps its
			// first spelling and list position. Setting "Color" and then "COLOR" leaves one
			// property named "Color".
			if (String.IsNullOrEmpty(name))
				Interop.ThrowError(Result.Invalid);
			if (data == null)
				data = "";

			p = null;
			if (_names.TryGetValue(name, out p)) {
				p.SetDataTag(data, tag);
			} else {
				p = new Property(name, data, tag);
				_items.Add(p);
				_names.Add(name, p);
			}
			GC.KeepAlive(this);
		}

		//
		// Interface IEnumerable<Property>/IEnumerable
		//

		public virtual IEnumerator<Property> GetEnumerator()
		{
			// The List enumerator is boxed and then cast. The cast holds because
			// List<T>.Enumerator implements IEnumerator<T>. Changing the set during enumeration
			// makes that enumerator throw InvalidOperationException.
			return (IEnumerator<Property>)(IEnumerator)_items.GetEnumerator();
		}
		public virtual IEnumerator GetEnumeratorExpl()
		{
			return this.GetEnumerator();
		}
		// explicit interface invocation
		IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumeratorExpl();
		}
	}

	/// <summary>
	/// A named slot holding raw data and an optional declared CLR type. TypeClr prefers the runtime
	/// type of the data and falls back to the declared type.
	/// </summary>
	public class Value
	{
		internal Value CreateCopy(
			[MarshalAs(UnmanagedType.U1)]
			bool copyData)
		{
			// With copyData false, the copy keeps only the name and the declared type. A value
			// that was created from data with a null type then reports null for both TypeClr and
			// Type.
			return new Value(_name, copyData ? _data : null, _type);
		}
		internal void SetType(Type type)
		{
			_type = type;
		}

		//
		// private _name, _data, _type
		//

		private string _name;
		private object _data;
		private Type _type;

		internal Value(string name, object data, Type type)
		{
			_name = name;
			_data = data;
			_type = type;
		}

		public string Name {
			get {
				return _name;
			}
		}
		public object Data {
			get {
				return _data;
			}
			set {
				_data = value;
			}
		}
		/// <summary>
		/// Reading unwraps a ConverterObject to its object form, and writing turns a
		/// ConverterNative into its native form. Data, by contrast, reads and writes the stored
		/// object unchanged.
		/// </summary>
		public object DataObj {
			get {
				object value;
				object data = _data;
				if (data == null)
					value = null;
				else {
					ConverterObject conv = data as ConverterObject;
					if (conv != null)
						value = conv.ToObject();
					else
						value = data;
				}
				GC.KeepAlive(this);
				return value;
			}
			set {
				object data;
				if (value == null)
					data = null;
				else {
					ConverterNative conv = value as ConverterNative;
					if (conv != null)
						data = conv.ToNative();
					else
						data = value;
				}
				_data = data;
				GC.KeepAlive(this);
			}
		}
		/// <summary>
		/// The type name is computed from TypeClr through the integer type code. It is null when
		/// there is neither data nor a declared type.
		/// </summary>
		public string Type
		{
			get {
				Type type = TypeClr;
				string value = type != null ?
					Converter.ObjToStringFromType(
						Converter.BuiltInToObjFromType(type), false)
					: null;
				GC.KeepAlive(this);
				return value;
			}
		}
		[ComVisible(false)]
		public Type TypeClr
		{
			get {
				object data = _data;
				return data != null ? data.GetType() : _type;
			}
		}
		internal int TypeRaw
		{
			get {
				int value = Converter.BuiltInToObjFromType(TypeClr);
				GC.KeepAlive(this);
				return value;
			}
		}
	}

	/// <summary>
	/// Values live in a list and are found by a linear, case-insensitive search. A non-null _sync
	/// marks the set as locked.
	/// </summary>
	public class ValueSet : IEnumerable<Value>
	{
		/// <summary>
		/// Base sets have no locked context. ValueSetLocked overrides both methods to return its
		/// own context and that context's data.
		/// </summary>
		internal virtual Handles.HandleContext GetLockedContext()
		{
			return null;
		}
		internal virtual long GetLockedContextData()
		{
			return 0;
		}

		//
		// private _callback, _sync, _items
		//

		private Wrappers.Callback _callback;
		private object _sync;
		private List<Value> _items;

		internal ValueSet(Wrappers.Callback callback)
		{
			_callback = callback;
			_items = new List<Value>();
		}

		public Value this[object obj] {
			get {
				return IndexObjectToValue(obj);
			}
		}
		public Value this[string name] {
			[ComVisible(false)]
			get {
				int valueIndex = FindValue(name);
				if (valueIndex >= 0)
					return _items[valueIndex];
				else
					return null;
			}
		}
		public Value this[int index] {
			[ComVisible(false)]
			get {
				return _items[index];
			}
		}

		internal Value IndexObjectToValue(object obj)
		{
			if (obj == null)
				return null;

			switch (Type.GetTypeCode(obj.GetType())) {
			default:
				int index = Convert.ToInt32(obj);
				return _items[index];
			case TypeCode.String:
				return this[(string)obj];
			}
		}

		//
		// public read-only { Count, EnumObj }
		//

		public int Count {
			get {
				return _items.Count;
			}
		}
		public IEnumerable EnumObj {
			get {
				return new EnumWrapper(GetEnumerator());
			}
		}

		//
		// internal { GetCallback(), ThowIfLocked() }
		//

		internal Wrappers.Callback GetCallback()
		{
			return _callback;
		}

		/// <summary>
		/// A locked set is reported as InUse; an unlocked set returns without change.
		/// </summary>
		internal void ThrowIfLocked()
		{
			if (_sync != null)
				Interop.ThrowError(Result.InUse);
			GC.KeepAlive(this);
		}

		//
		// public void { AddValue(string, any), Clear(),
		//      DeleteValue(string) }
		//

		public void AddValue(string name, [Optional] object data)
		{
			// The data passes through Converter.NativeFromObject but, unlike in AddValueObj, is
			// not then unwrapped as a ConverterNative.
			AddValueCore(name, Converter.NativeFromObject(data), null);
			GC.KeepAlive(this);
		}
		[ComVisible(false)]
		public void AddValue(string name)
		{
			AddValueCore(name, null, null);
		}
		public void AddValueObj(string name, [Optional] object data)
		{
			object value;
			object data2 = Converter.NativeFromObject(data);
			if (data2 == null) {
				value = null;
			} else {
				ConverterNative conv = data2 as ConverterNative;
				if (conv != null)
					value = conv.ToNative();
				else
					value = data2;
			}
			AddValueCore(name, value, null);
			GC.KeepAlive(this);
		}

		[ComVisible(false)]
		public void AddValueType(string name, Type type)
		{
			AddValueCore(name, null, type);
		}
		public void AddValueType(string name, string type)
		{
			AddValueCore(name, null, Converter.ObjToBuiltInFromType(
				Converter.ObjFromString(type, true /* throwIfInvalid */)));
			GC.KeepAlive(this);
		}

		internal void AddValueCore(string name, object data, Type type)
		{
			// Checks run in a fixed order: an empty name gives Invalid, an existing name matched
			// ignoring case gives NameConflict, and a locked set gives InUse. The value is
			// appended at the end only after all three pass.
			if (String.IsNullOrEmpty(name))
				Interop.ThrowError(Result.Invalid);
			if (FindValue(name) >= 0)
				Interop.ThrowError(Result.NameConflict);
			if (_sync != null)
				Interop.ThrowError(Result.InUse);
			GC.KeepAlive(this);

			_items.Add(new Value(name, data, type));
			GC.KeepAlive(this);
		}

		public void Clear()
		{
			if (_sync != null)
				Interop.ThrowError(Result.InUse);
			GC.KeepAlive(this);

			_items.Clear();
		}

		internal void CopyValues(ValueSet values,
			[MarshalAs(UnmanagedType.U1)]
			bool copyData)
		{
			// Appends copies of this set's values to the target in order. It does not clear the
			// target, check for name conflicts or check the target's lock.
			var count = _items.Count;
			for (int index = 0; index < count; index++)
			{
				values._items.Add(_items[index].CreateCopy(copyData));
			}
		}
		internal long CreateContext(Handles.LockSync valuesLock,
			Handles.HandleContext context)
		{
			// If this set is locked and its lock can be entered, the locked context's data is
			// returned and the passed context is left alone. Otherwise a new context is assigned,
			// filled for this set by Interop.mfwImmGetHandleContext, and its data returned.
			if (_sync != null) {
				valuesLock.TryEnter(_sync);
				if (valuesLock.Entered)
					return GetLockedContextData();
			}

			context.AssignNew();
			Interop.mfwImmGetHandleContext(this, context.Data);
			GC.KeepAlive(this);
			return context.Data;
		}
		public ValueSet CreateCopy(
			[MarshalAs(UnmanagedType.U1)] bool copyData)
		{
			var copy = new ValueSet(_callback);
			CopyValues(copy, copyData);
			return copy;
		}

		public ValueSet CreateLocked()
		{
			// The locked copy gets names and types but no data. A context is assigned and filled
			// for the copy, and setting _sync makes the copy refuse changes. The copy's own
			// context then borrows the new one. If any step throws, the finally block disposes the
			// new context before the exception leaves.
			Handles.HandleContext context = null;

			var copy = new ValueSetLocked(_callback);
			CopyValues(copy, false);

			var context2 = new Handles.HandleContext();
			bool bComplete = false;
			try {
				context = context2;
				context.AssignNew();
				Interop.mfwImmGetHandleContext(copy, context.Data);
				copy._sync = new object();
				copy.GetLockedContext().AssignBorrow(context);
				GC.KeepAlive(this);
				bComplete = true;
			}
			finally {
				if (!bComplete)
					context.Dispose();
			}
			context.Dispose();

			return copy;
		}

		public void DeleteValue(string name)
		{
			if (_sync != null)
				Interop.ThrowError(Result.InUse);
			GC.KeepAlive(this);

			// An unknown name gives index -1, which List.RemoveAt rejects with
			// ArgumentOutOfRangeException.
			var index = FindValue(name);
			_items.RemoveAt(index);
		}
		/// <summary>
		/// Returns the first index whose name equals the given one ignoring case under the
		/// invariant culture, or -1 when there is none.
		/// </summary>
		public int FindValue(string name)
		{
			for (int i = 0; i < _items.Count; i++) {
				if (String.Equals(_items[i].Name, name, StringComparison.InvariantCultureIgnoreCase)) {
					return i;
				}
			}
			GC.KeepAlive(this);
			return -1;
		}
		public string[] GetValueNames()
		{
			// An empty set returns null rather than an empty array.
			if (_items.Count <= 0)
				return null;

			var names = new string[_items.Count];
			for (int index = 0; index < _items.Count; index++)
			{
				names[index] = _items[index].Name;
			}
			return names;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool HasValue(string name)
		{
			return FindValue(name) >= 0;
		}

		//
		// Interface IEnumerable<Value>/IEnumerable
		//

		public virtual IEnumerator<Value> GetEnumerator()
		{
			return (IEnumerator<Value>)(IEnumerator)_items.GetEnumerator();
		}
		public virtual IEnumerator GetEnumeratorExpl()
		{
			return this.GetEnumerator();
		}
		// explicit interface invocation
		IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumeratorExpl();
		}
	}

	internal partial class ValueSetLocked : ValueSet, IDisposable
	{
		internal override Handles.HandleContext GetLockedContext()
		{
			return _context;
		}
		internal override long GetLockedContextData()
		{
			return _context.Data;
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(
			[MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Disposing releases the locked context. A call with disposing false does nothing.
			if (disposing) {
				_context.Dispose();
			}
		}
		private readonly Handles.HandleContext _context;
	}

	public partial class Sequence : IDisposable
	{
		//
		// private _callback, _sequence, _context, _contextSec, _values,
		//      _valuesSec, _sync
		//

		private Wrappers.Callback _callback;
		/// <summary>
		/// The sequence handle and both contexts are released by Dispose. The secondary field and
		/// value sets sit alongside the primary ones.
		/// </summary>
		private readonly Handles.Handle _sequence;
		private readonly Handles.HandleContext _context, _contextSec;
		private ValueSet _fields, _fieldsSec;
		private ValueSet _values, _valuesSec;
		private object _sync;

		//
		// internal GetHandle()
		//

		internal Int64 GetHandle()
		{
			return _sequence.Data;
		}

		//
		// public GetValues(), GetValuesSec()
		//

		public ValueSet GetValues()
		{
			// Returns the held set itself, not a copy, so changes made through it are seen by the
			// sequence.
			return _values;
		}
		public ValueSet GetValuesSec()
		{
			return _valuesSec;
		}

		public Sequence Recompose(object fields, [Optional] object fieldsSec)
		{
			// The optional secondary list goes through Converter.NativeFromObject before it
			// becomes a string array; the primary list is converted directly.
			string[] fieldsSecArr = Converter.StringArrFromObject(
				Converter.NativeFromObject(fieldsSec));
			string[] fieldsArr = Converter.StringArrFromObject(fields);
			var sequence = RecomposeCore(fieldsArr, fieldsSecArr);
			GC.KeepAlive(this);
			return sequence;
		}
		[ComVisible(false)]
		public Sequence Recompose(string[] fields, string[] fieldsSec)
		{
			return RecomposeCore(fields, fieldsSec);
		}
		[ComVisible(false)]
		public Sequence Recompose(string[] fields)
		{
			return RecomposeCore(fields, null);
		}

		//
		// Dispose(bool) dispose-visible members
		//

		protected virtual void Dispose(
			[MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing) {
				// Nested finally blocks release the secondary context, then the primary context,
				// then the sequence handle. Each one is still attempted if an earlier Dispose
				// throws.
				try {
					_contextSec.Dispose();
				} finally {
					try {
						_context.Dispose();
					} finally {
						_sequence.Dispose();
					}
				}
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
