// Geom and tile bytes: one plain layout, little-endian, as System.IO.BinaryReader reads it.
//
// Geom (GeomDesc):
//   int32 opts (Geom.Opts*: type in the low four bits, OptsCurves, OptsZ)
//   int32 branch count, then one int32 per branch: the cumulative end of its points
//   int32 point count, then x, y as doubles for each point
//   with OptsZ: z as a double for each point
//   with OptsCurves: one int32 per point, the offset in the glues of the curve that ends at that
//     point or -1 for a straight segment, then int32 size and the glue bytes
// Curve in the glues (Module1.ReadCurve): byte kind, then doubles
//   1 circle: x y             2 circle3: x y z
//   3 ellipse: x y, center x y, axis, axis rotation
//   4 ellipse3: x y z, center x y z, axis, axis rotation
//   5 spline: int32 order, int32 count + points x y, int32 count + weights, int32 count + knots
//   6 spline3: as spline, with points x y z
//
// Tile (TileDesc):
//   int32 width, int32 height, int32 type (Module1.InitTypeMap ids)
//   width * height mask bytes, row by row, non-zero for a missing pixel
//   the pixel components, width * height * Module1.GetValueSize(type) numbers of the component
//   type, row by row

using System;
using System.Collections;
using System.Globalization;
using System.IO;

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
		internal GeomDesc(Wrappers.Callback callback, byte[] data)
		{
			_callback = callback;

			BinaryReader reader = new BinaryReader(new MemoryStream(data));
			_opts = reader.ReadInt32();
			_branches = ReadInts(reader, reader.ReadInt32());
			int count = reader.ReadInt32();
			_coords = ReadDoubles(reader, count * 2);
			if ((_opts & Geom.OptsZ) != 0) _zs = ReadDoubles(reader, count);
			if ((_opts & Geom.OptsCurves) != 0)
			{
				_gluesShifts = ReadInts(reader, count);
				_glues = reader.ReadBytes(reader.ReadInt32());
			}
		}

		internal static int[] ReadInts(BinaryReader reader, int count)
		{
			int[] result = new int[count];
			Buffer.BlockCopy(reader.ReadBytes(count * 4), 0, result, 0, count * 4);
			return result;
		}

		internal static double[] ReadDoubles(BinaryReader reader, int count)
		{
			double[] result = new double[count];
			Buffer.BlockCopy(reader.ReadBytes(count * 8), 0, result, 0, count * 8);
			return result;
		}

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
		internal TileDesc(Wrappers.Callback callback, int width, int height, int type)
		{
			_callback = callback;
			_cx = width;
			_cy = height;
			_type = type;
			_masks = new byte[width * height];
			_values = Array.CreateInstance(Module1.GetTypeById(type & ~768), width * height * Module1.GetValueSize(type));
		}

		internal TileDesc(Wrappers.Callback callback, byte[] data)
			: this(callback, BitConverter.ToInt32(data, 0), BitConverter.ToInt32(data, 4), BitConverter.ToInt32(data, 8))
		{
			int size = _masks.Length;
			Buffer.BlockCopy(data, 12, _masks, 0, size);
			Buffer.BlockCopy(data, 12 + size, (Array)_values, 0, Buffer.ByteLength((Array)_values));
		}

		internal byte[] Pack()
		{
			int size = _masks.Length;
			byte[] data = new byte[12 + size + Buffer.ByteLength((Array)_values)];
			BitConverter.GetBytes(_cx).CopyTo(data, 0);
			BitConverter.GetBytes(_cy).CopyTo(data, 4);
			BitConverter.GetBytes(_type).CopyTo(data, 8);
			Buffer.BlockCopy(_masks, 0, data, 12, size);
			Buffer.BlockCopy((Array)_values, 0, data, 12 + size, data.Length - 12 - size);
			return data;
		}

		internal Wrappers.Callback _callback;

		internal int _cx;

		internal int _cy;

		internal int _type;

		internal byte[] _masks;

		internal object _values;
	}

	/// <summary>
	/// A point of two components. Its text is the vector form "[x,y]".
	/// </summary>
	public struct Point<T> : ConverterObject
	{
		public Point(T x, T y)
		{
			X = x;
			Y = y;
		}

		public T X { get; }

		public T Y { get; }

		public object ToObject()
		{
			return new PointWrapper(Convert.ToDouble(X), Convert.ToDouble(Y));
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "[{0},{1}]", X, Y);
		}
	}

	public struct Point3<T> : ConverterObject
	{
		public Point3(T x, T y, T z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public T X { get; }

		public T Y { get; }

		public T Z { get; }

		public object ToObject()
		{
			return new Point3Wrapper(Convert.ToDouble(X), Convert.ToDouble(Y), Convert.ToDouble(Z));
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "[{0},{1},{2}]", X, Y, Z);
		}
	}

	public struct Point4<T> : ConverterObject
	{
		public Point4(T x, T y, T z, T w)
		{
			X = x;
			Y = y;
			Z = z;
			W = w;
		}

		public T X { get; }

		public T Y { get; }

		public T Z { get; }

		public T W { get; }

		public object ToObject()
		{
			return new Point4Wrapper(Convert.ToDouble(X), Convert.ToDouble(Y), Convert.ToDouble(Z), Convert.ToDouble(W));
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "[{0},{1},{2},{3}]", X, Y, Z, W);
		}
	}

	/// <summary>
	/// Point of doubles as a plain object, for callers without generics.
	/// </summary>
	public class PointWrapper : ConverterNative
	{
		private Point<double> _point;

		internal PointWrapper(double x, double y)
		{
			_point = new Point<double>(x, y);
		}

		internal PointWrapper(Point<double> point)
		{
			_point = point;
		}

		public double X => _point.X;

		public double Y => _point.Y;

		public object ToNative()
		{
			return _point;
		}

		public override string ToString()
		{
			return _point.ToString();
		}
	}

	public class Point3Wrapper : ConverterNative
	{
		private Point3<double> _point;

		internal Point3Wrapper(double x, double y, double z)
		{
			_point = new Point3<double>(x, y, z);
		}

		internal Point3Wrapper(Point3<double> point)
		{
			_point = point;
		}

		public double X => _point.X;

		public double Y => _point.Y;

		public double Z => _point.Z;

		public object ToNative()
		{
			return _point;
		}

		public override string ToString()
		{
			return _point.ToString();
		}
	}

	public class Point4Wrapper : ConverterNative
	{
		private Point4<double> _point;

		internal Point4Wrapper(double x, double y, double z, double w)
		{
			_point = new Point4<double>(x, y, z, w);
		}

		public double X => _point.X;

		public double Y => _point.Y;

		public double Z => _point.Z;

		public double W => _point.W;

		public object ToNative()
		{
			return _point;
		}

		public override string ToString()
		{
			return _point.ToString();
		}
	}

	/// <summary>
	/// A curved segment that ends at the point of the geom it belongs to.
	/// </summary>
	public abstract class Curve
	{
	}

	public class CurveCircle : Curve
	{
		internal CurveCircle(Point<double> coord)
		{
			Coord = coord;
		}

		public Point<double> Coord { get; }
	}

	public class CurveCircle3 : Curve
	{
		internal CurveCircle3(Point3<double> coord)
		{
			Coord = coord;
		}

		public Point3<double> Coord { get; }
	}

	public class CurveEllipse : Curve
	{
		internal CurveEllipse(Point<double> coord, Point<double> center, double axis, double axisRot)
		{
			Coord = coord;
			Center = center;
			Axis = axis;
			AxisRotation = axisRot;
		}

		public Point<double> Coord { get; }

		public Point<double> Center { get; }

		public double Axis { get; }

		public double AxisRotation { get; }
	}

	public class CurveEllipse3 : Curve
	{
		internal CurveEllipse3(Point3<double> coord, Point3<double> center, double axis, double axisRot)
		{
			Coord = coord;
			Center = center;
			Axis = axis;
			AxisRotation = axisRot;
		}

		public Point3<double> Coord { get; }

		public Point3<double> Center { get; }

		public double Axis { get; }

		public double AxisRotation { get; }
	}

	public class CurveSpline : Curve
	{
		internal CurveSpline(int order, Point<double>[] coords, double[] weights, double[] knots)
		{
			Order = order;
			Coords = coords;
			Weights = weights;
			Knots = knots;
		}

		public int Order { get; }

		public Point<double>[] Coords { get; }

		public double[] Weights { get; }

		public double[] Knots { get; }
	}

	public class CurveSpline3 : Curve
	{
		internal CurveSpline3(int order, Point3<double>[] coords, double[] weights, double[] knots)
		{
			Order = order;
			Coords = coords;
			Weights = weights;
			Knots = knots;
		}

		public int Order { get; }

		public Point3<double>[] Coords { get; }

		public double[] Weights { get; }

		public double[] Knots { get; }
	}

	/// <summary>
	/// A geom in the well-known binary form, kept as its bytes.
	/// </summary>
	public class GeomWkb
	{
		private Wrappers.Callback _callback;

		private byte[] _data;

		internal GeomWkb(Wrappers.Callback callback, byte[] data)
		{
			_callback = callback;
			_data = data;
		}

		internal byte[] GetData()
		{
			return _data;
		}
	}

	public class TypeConverter
	{
		private Wrappers.Callback _callback;

		internal TypeConverter(Wrappers.Callback callback)
		{
			_callback = callback;
		}
	}

	/// <summary>
	/// Hands an enumerator to callers that enumerate an IEnumerable.
	/// </summary>
	internal class EnumWrapper : IEnumerable
	{
		private IEnumerator _enumerator;

		internal EnumWrapper(IEnumerator enumerator)
		{
			_enumerator = enumerator;
		}

		public IEnumerator GetEnumerator()
		{
			return _enumerator;
		}
	}
}
