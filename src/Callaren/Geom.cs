/*
 * Gives lazy, thread-safe read access to a geometry held as a byte buffer, and collects a new
 * geometry through builder calls. Geom keeps the raw bytes and parses them into a GeomDesc only on
 * first use. Every public getter calls Unpack first, so parsing happens at most once per instance.
 * The nested set classes are views over a half-open point range [begin, end) of that one shared
 * descriptor. Branches are cut from cumulative end indices in the descriptor. GeomBuilder turns
 * its start, coordinate and curve calls into the matching Core methods, converting loosely typed
 * object arguments through Module1 first.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Callaren {

public class Geom {

    private Wrappers.Callback _callback;
    private byte[] _data;
    private object _sync;
    /// <summary>
    /// Null until Unpack succeeds. It is volatile because readers test it without taking the lock,
    /// and a non-null value means the sets below are already built.
    /// </summary>
    private volatile GeomDesc _desc;

    private Geom.BranchSet _branchSet;
    private Geom.CoordSet _coordSet;
    private Geom.Coord3Set _coord3Set;
    private Geom.CurveSet _curveSet;

    /// <summary>
    /// The geometry kind sits in the low four bits of the options (see OptsTypeMask), and the
    /// higher values are single-bit flags. For example, opts 35 = 32 | 3 masks to 3, an area.
    /// </summary>
    internal const int OptsTypePoint = 1;
    internal const int OptsTypeLine = 2;
    internal const int OptsTypeArea = 3;
    internal const int OptsTypeMask = 0xf;
    internal const int OptsCurves = 16;
    internal const int OptsZ = 32;

    /// <summary>
    /// Double-checked lazy parse. The outer test avoids the lock on the fast path, and the inner
    /// test stops a second thread that waited on the lock from parsing again.
    /// </summary>
    private unsafe void Unpack() {
        if (_desc == null) {
            using (new Handles.LockSync(_sync)) {
                if (_desc == null) {
                    GeomDesc desc = new GeomDesc(_callback, _data);

                    // Two coordinate values make one point, so 10 entries give 5 points. Integer
                    // division drops an odd trailing value.
                    int pointsCount = desc._coords.Length / 2;

                    _branchSet = new Geom.BranchSet(desc);
                    _coordSet = new Geom.CoordSet(desc, 0, pointsCount);
                    // Z and curve views exist only when the descriptor has Z values or glue data.
                    // Otherwise they stay null and callers get null from Coord3s and Curves.
                    _coord3Set = (desc._zs == null) ? null : new Geom.Coord3Set(
                        desc, 0, pointsCount);
                    _curveSet = (desc._glues == null) ? null : new Geom.CurveSet(
                        desc, 0, pointsCount);

                    // Assigned last, so a thread that sees a non-null _desc without locking also
                    // sees the four sets built above. Moving this earlier could expose null sets.
                    _desc = desc;
                }
            }
        }
    }

    internal byte[] GetData() {
        return _data;
    }

    /// <summary>
    /// Matches case-insensitively under the invariant culture, so "AREA" and "Area" both give
    /// OptsTypeArea. Null or any other word gives -1.
    /// </summary>
    internal static int GetTypeInternal(string type) {
        if (type == null) return -1;

        if (string.Equals(type, "point", System.StringComparison.InvariantCultureIgnoreCase)) {
            return OptsTypePoint;
        }
        if (string.Equals(type, "line", System.StringComparison.InvariantCultureIgnoreCase)) {
            return OptsTypeLine;
        }
        if (string.Equals(type, "area", System.StringComparison.InvariantCultureIgnoreCase)) {
            return OptsTypeArea;
        }

        return -1;
    }

    /// <summary>
    /// Inverse of GetTypeInternal for the three kinds. Any other value, including -1, gives an
    /// empty string.
    /// </summary>
    internal static string GetTypeName(int type) {
        if (type == OptsTypePoint) return "point";
        if (type == OptsTypeLine) return "line";
        if (type == OptsTypeArea) return "area";
        return "";
    }

    /// <summary>
    /// Only stores the buffer and creates the lock object. Parsing waits until a getter calls
    /// Unpack.
    /// </summary>
    internal Geom(Wrappers.Callback callback, byte[] data) {
        _callback = callback;
        _data = data;
        _sync = new object();
    }

    public int Opts {
        get {
            Unpack();
            return Volatile.Read(ref _desc._opts);
        }
    }

    public string Type {
        get {
            Unpack();
            // Masks off the flag bits before the lookup, so a geometry with Z or curves still
            // reports its base kind.
            string type = GetTypeName(Volatile.Read(ref _desc._opts) & OptsTypeMask);
            GC.KeepAlive(this);

            return type;
        }
    }

    public bool IsArea {
        [return: MarshalAs(UnmanagedType.U1)] get {
            Unpack();
            return (Volatile.Read(ref _desc._opts) & OptsTypeMask) == OptsTypeArea;
        }
    }

    public bool IsLine {
        [return: MarshalAs(UnmanagedType.U1)] get {
            Unpack();
            return (Volatile.Read(ref _desc._opts) & OptsTypeMask) == OptsTypeLine;
        }
    }

    public bool IsPoint {
        [return: MarshalAs(UnmanagedType.U1)] get {
            Unpack();
            return (Volatile.Read(ref _desc._opts) & OptsTypeMask) == OptsTypePoint;
        }
    }

    public bool HasCurves {
        [return: MarshalAs(UnmanagedType.U1)] get {
            Unpack();
            // Answers from whether glue data was parsed, not from the OptsCurves bit.
            return Volatile.Read(ref _desc._glues) != null;
        }
    }

    public bool HasZ {
        [return: MarshalAs(UnmanagedType.U1)] get {
            Unpack();
            // Answers from whether Z values were parsed, not from the OptsZ bit.
            return Volatile.Read(ref _desc._zs) != null;
        }
    }

    public Geom.BranchSet Branches {
        get {
            Unpack();
            return _branchSet;
        }
    }

    [ComVisible(false)] public Geom.CoordSet Coords {
        get {
            Unpack();
            return _coordSet;
        }
    }

    /// <summary>
    /// Builds a new wrapper on each call over the cached coordinate set. Coords, in contrast,
    /// returns the cached set itself.
    /// </summary>
    public Geom.CoordSetWrapper CoordObjs {
        get {
            Unpack();
            return new Geom.CoordSetWrapper(_coordSet);
        }
    }

    [ComVisible(false)] public Geom.Coord3Set Coord3s {
        get {
            Unpack();
            return _coord3Set;
        }
    }

    public Geom.Coord3SetWrapper Coord3Objs {
        get {
            Unpack();
            return new Geom.Coord3SetWrapper(_coord3Set);
        }
    }

    public Geom.CurveSet Curves {
        get {
            Unpack();
            return _curveSet;
        }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the buffer that Unpack parses or that GetData hands
    /// out.
    /// </summary>
    public byte[] GetBytes() {
        byte[] copy = (byte[]) _data.Clone();
        GC.KeepAlive(this);
        return copy;
    }

    /// <summary>
    /// Curves for one point range. Indices are relative to the range start.
    /// </summary>
    public class CurveSet {

        private GeomDesc _desc;
        private int _begin;
        private int _end;

        internal CurveSet(GeomDesc desc, int begin, int end) {
            _desc = desc;
            _begin = begin;
            _end = end;
        }

        /// <summary>
        /// Checks the relative index against the range and reads the curve at absolute position
        /// begin + index. For a range [4, 7), index 2 reads curve 6, and index 3 gives 7 &gt;= 7
        /// and goes to Module1.Error.
        /// </summary>
        public unsafe Curve this[int index] {
            get {
                int begin = _begin;
                if (index < 0 || begin + index >= _end) Module1.Error(Module1.qf);

                GeomDesc desc = _desc;
                Curve result = Module1.ReadCurve(desc._callback, desc._glues, desc._gluesShifts, begin + index);


                GC.KeepAlive(this);
                return result;
            }
        }

        public int Count {
            get {
                return _end - _begin;
            }
        }
    }

    /// <summary>
    /// Two-dimensional points for the range [begin, end) of the shared coordinate array.
    /// </summary>
    public class CoordSet {

        private GeomDesc _desc;
        private int _begin;
        private int _end;

        internal CoordSet(GeomDesc desc, int begin, int end) {
            _desc = desc;
            _begin = begin;
            _end = end;
        }

        public unsafe Point<double> this[int index] {
            get {
                int begin = _begin;
                if (index < 0 || begin + index >= _end) Module1.Error(Module1.qf);

                // Passes the absolute point number. For a branch starting at 5, index 0 reads
                // point 5.
                Point<double> result = Module1.GetPoint<double>(_desc._coords, begin + index);
                GC.KeepAlive(this);
                return result;
            }
        }

        public int Count {
            get {
                return _end - _begin;
            }
        }
    }

    /// <summary>
    /// Indexes the same way as the wrapped CoordSet but returns each point as a PointWrapper
    /// object. Bounds checks happen in the wrapped set.
    /// </summary>
    public class CoordSetWrapper {

        private Geom.CoordSet _items;

        internal CoordSetWrapper(Geom.CoordSet items) {
            _items = items;
        }

        public PointWrapper this[int index] {
            get {
                PointWrapper result = new PointWrapper(_items[index]);
                GC.KeepAlive(this);
                return result;
            }
        }

        public int Count {
            get {
                int result = _items.Count;
                GC.KeepAlive(this);
                return result;
            }
        }
    }

    /// <summary>
    /// Like CoordSet, but each point also takes its Z from the descriptor's Z array.
    /// </summary>
    public class Coord3Set {

        private GeomDesc _desc;
        private int _begin;
        private int _end;

        internal Coord3Set(GeomDesc desc, int begin, int end) {
            _desc = desc;
            _begin = begin;
            _end = end;
        }

        public unsafe Point3<double> this[int index] {
            get {
                int begin = _begin;
                if (index < 0 || begin + index >= _end) Module1.Error(Module1.qf);

                GeomDesc desc = _desc;
                Point3<double> result = Module1.GetPoint3<double>(desc._coords, desc._zs, begin + index);

                GC.KeepAlive(this);
                return result;
            }
        }

        public int Count {
            get {
                return _end - _begin;
            }
        }
    }

    /// <summary>
    /// Wraps a Coord3Set. The Coord3Set is null when the geometry has no Z values.
    /// </summary>
    public class Coord3SetWrapper {

        private Geom.Coord3Set _items;

        internal Coord3SetWrapper(Geom.Coord3Set items) {
            _items = items;
        }

        public Point3Wrapper this[int index] {
            get {
                Point3Wrapper result = new Point3Wrapper(_items[index]);
                GC.KeepAlive(this);
                return result;
            }
        }

        public int Count {
            get {
                int result = _items.Count;
                GC.KeepAlive(this);
                return result;
            }
        }
    }

    /// <summary>
    /// One part of the geometry. Its views are built once, in the constructor, over the branch's
    /// own range of the shared descriptor.
    /// </summary>
    public class Branch {

        private GeomDesc _desc;
        private int _begin;
        private int _end;

        private Geom.CoordSet _coordSet;
        private Geom.Coord3Set _coord3Set;
        private Geom.CurveSet _curveSet;

        internal Branch(GeomDesc desc, int begin, int end) {
            _desc = desc;
            _begin = begin;
            _end = end;

            _coordSet = new Geom.CoordSet(desc, begin, end);
            _coord3Set = (desc._zs == null) ? null : new Geom.Coord3Set(desc, begin, end);
            _curveSet = (desc._glues == null) ? null : new Geom.CurveSet(desc, begin, end);
        }

        /// <summary>
        /// Begin and End are absolute point indices into the whole geometry, with End excluded.
        /// </summary>
        public int Begin {
            get {
                return _begin;
            }
        }

        public int End {
            get {
                return _end;
            }
        }

        [ComVisible(false)] public Geom.CoordSet Coords {
            get {
                return _coordSet;
            }
        }

        public Geom.CoordSetWrapper CoordObjs {
            get {
                return new Geom.CoordSetWrapper(_coordSet);
            }
        }

        [ComVisible(false)] public Geom.Coord3Set Coord3s {
            get {
                return _coord3Set;
            }
        }

        public Geom.Coord3SetWrapper Coord3Objs {
            get {
                return new Geom.Coord3SetWrapper(_coord3Set);
            }
        }

        public Geom.CurveSet Curves {
            get {
                return _curveSet;
            }
        }
    }

    /// <summary>
    /// Branches are cut from the descriptor's array of cumulative end indices. A new Branch is
    /// built on every indexer access.
    /// </summary>
    public class BranchSet {

        private GeomDesc _desc;

        internal BranchSet(GeomDesc desc) {
            _desc = desc;
        }

        public Geom.Branch this[int index] {
            get {
                GeomDesc desc = _desc;
                // Each branch starts where the previous one ends, and the first starts at 0. With
                // ends {3, 7}, branch 0 is [0, 3) and branch 1 is [3, 7).
                int begin = (index <= 0) ? 0 : desc._branches[index - 1];
                int end = desc._branches[index];
                return new Geom.Branch(desc, begin, end);
            }
        }

        public int Count {
            get {
                // One entry per branch, since each entry is that branch's end.
                return _desc._branches.Length;
            }
        }
    }
}

public partial class GeomBuilder : IDisposable {
    
    private Wrappers.Callback _callback;
    private readonly Handles.HandleGeomBuilder _builder;

    /// <summary>
    /// An unknown or null type string reaches StartGeomCore as -1.
    /// </summary>
    public void StartGeom(string type, [MarshalAs(UnmanagedType.U1)] bool z) {
        StartGeomCore(Geom.GetTypeInternal(type), z);
        GC.KeepAlive(this);
    }

    public void StartGeomArea() {
        StartGeomCore(Geom.OptsTypeArea, false);
    }

    public void StartGeomArea3() {
        StartGeomCore(Geom.OptsTypeArea, true);
    }

    public void StartGeomLine() {
        StartGeomCore(Geom.OptsTypeLine, false);
    }

    public void StartGeomLine3() {
        StartGeomCore(Geom.OptsTypeLine, true);
    }

    public void StartGeomPoint() {
        StartGeomCore(Geom.OptsTypePoint, false);
    }

    public void StartGeomPoint3() {
        StartGeomCore(Geom.OptsTypePoint, true);
    }

    /// <summary>
    /// Object overloads convert their argument through Module1 before adding it. The typed
    /// overloads below, hidden from COM, skip that conversion.
    /// </summary>
    public void AddCoord(object coord) {
        Point<double> p = Module1.ToPoint(coord);
        AddCoordCore(p);
        GC.KeepAlive(this);
    }

    [ComVisible(false)] public void AddCoord(Point<double> coord) {
        AddCoordCore(coord);
    }

    public void AddCoord3(object coord) {
        Point3<double> p = Module1.ToPoint3(coord);
        AddCoord3Core(p);
        GC.KeepAlive(this);
    }

    [ComVisible(false)] public void AddCoord3(Point3<double> coord) {
        AddCoord3Core(coord);
    }

    public void AddCurveCircle(object coord) {
        Point<double> p = Module1.ToPoint(coord);
        AddCurveCore(new CurveCircle(p));
        GC.KeepAlive(this);
    }

    [ComVisible(false)] public void AddCurveCircle(Point<double> coord) {
        AddCurveCore(new CurveCircle(coord));
    }

    public void AddCurveCircle3(object coord) {
        Point3<double> p = Module1.ToPoint3(coord);
        AddCurveCore(new CurveCircle3(p));
        GC.KeepAlive(this);
    }

    [ComVisible(false)] public void AddCurveCircle3(Point3<double> coord) {
        AddCurveCore(new CurveCircle3(coord));
    }

    /// <summary>
    /// Converts the center before the end coordinate, then builds the ellipse from both with the
    /// given axis and rotation.
    /// </summary>
    public void AddCurveEllipse(object coord, object center, double axis, double axisRot) {
        Point<double> c = Module1.ToPoint(center);
        Point<double> p = Module1.ToPoint(coord);
        AddCurveCore(new CurveEllipse(p, c, axis, axisRot));
        GC.KeepAlive(this);
    }

    [ComVisible(false)] public void AddCurveEllipse(Point<double> coord,
        Point<double> center, double axis, double axisRot) {

        AddCurveCore(new CurveEllipse(coord, center, axis, axisRot));
    }

    public void AddCurveEllipse3(object coord, object center, double axis, double axisRot) {
        Point3<double> c = Module1.ToPoint3(center);
        Point3<double> p = Module1.ToPoint3(coord);
        AddCurveCore(new CurveEllipse3(p, c, axis, axisRot));
        GC.KeepAlive(this);
    }

    [ComVisible(false)] public void AddCurveEllipse3(Point3<double> coord,
        Point3<double> center, double axis, double axisRot) {

        AddCurveCore(new CurveEllipse3(coord, center, axis, axisRot));
    }

    /// <summary>
    /// Converts the control points, weights and knots separately before building the spline of the
    /// given order.
    /// </summary>
    public void AddCurveSpline(int order, object coords, object weights, object knots) {
        AddCurveCore(new CurveSpline(order, Module1.ToPointArray(coords),
            Module1.ToDoubleArray(weights), Module1.ToDoubleArray(knots)));
        GC.KeepAlive(this);
    }

    [ComVisible(false)] public void AddCurveSpline(int order, Point<double>[] coords,
        double[] weights, double[] knots) {

        AddCurveCore(new CurveSpline(order, coords, weights, knots));
    }

    public void AddCurveSpline3(int order, object coords, object weights, object knots) {
        AddCurveCore(new CurveSpline3(order, Module1.ToPoint3Array(coords),
            Module1.ToDoubleArray(weights), Module1.ToDoubleArray(knots)));
        GC.KeepAlive(this);
    }

    [ComVisible(false)] public void AddCurveSpline3(int order, Point3<double>[] coords,
        double[] weights, double[] knots) {

        AddCurveCore(new CurveSpline3(order, coords, weights, knots));
    }

    public void Reserved() {
    }

    /// <summary>
    /// Releases the native builder handle only on an explicit Dispose. The finalizer path
    /// (disposing false) releases nothing here.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
        if (disposing) {
            _builder.Dispose();
        }
    }

    /// <summary>
    /// Suppresses finalization because the handle has already been released.
    /// </summary>
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }
}
} // Callaren
