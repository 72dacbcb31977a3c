namespace Callaren
{
	internal interface ConverterNative
	{
		object ToNative();
	}

	internal interface ConverterObject
	{
		object ToObject();
	}

	/// <summary>
	/// Geometry parts are kept as parallel arrays: branches, coordinates, optional Z values and
	/// glue data.
	/// </summary>
	internal class GeomDesc
	{
		internal Wrappers.Callback _callback;

		internal int _opts;

		internal int[] _branches;

		internal double[] _coords;

		internal byte[] _glues;

		internal int[] _gluesShifts;

		internal double[] _zs;
	}

	/// <summary>
	/// The tile dimensions _cx and _cy, together with _type, describe the layout of _masks and
	/// _values.
	/// </summary>
	internal class TileDesc
	{
		internal Wrappers.Callback _callback;

		internal int _cx;

		internal int _cy;

		internal int _type;

		internal byte[] _masks;

		internal object _values;
	}
}
