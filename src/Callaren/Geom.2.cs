/*
 * Wraps an encoded geometry buffer and decodes it lazily. The first property read runs Unpack,
 * which builds a GeomDesc from the buffer and callback and creates the shared coordinate, z, curve
 * and branch views over it. Each view holds the descriptor plus a [begin, end) range of coordinate
 * indices, so the whole geometry and each branch read the same arrays through different windows.
 * The descriptor is published with double-checked locking on a volatile field, so properties may
 * be read from several threads. Generic views are hidden from COM and paired with wrapper views
 * that box each coordinate into a PointWrapper or Point3Wrapper.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using l;

namespace Callaren
{
    public unsafe class Geom
    {
        #region Members
        
        /// <summary>
        /// Passed together with _data to GeomDesc when the geometry is first unpacked.
        /// </summary>
        private Wrappers.Callback _callback;
        /// <summary>
        /// Encoded geometry as received by the constructor; it is not parsed until Unpack runs, and
        /// GetBytes hands out copies of it.
        /// </summary>
        private byte[] _data;
        /// <summary>
        /// Lock object private to this instance, used only by Unpack so that concurrent first reads
        /// build one descriptor.
        /// </summary>
        private object _sync;
        /// <summary>
        /// Null until Unpack completes; volatile so that a thread seeing it non-null also sees the
        /// view fields written before it.
        /// </summary>
        private volatile GeomDesc _desc;
        
        /// <summary>
        /// Views over the whole geometry, written by Unpack before _desc is set; _coord3Set and
        /// _curveSet stay null when the descriptor has no z values or no curve data.
        /// </summary>
        private BranchSet _branchSet;
        private CoordSet _coordSet;
        private Coord3Set _coord3Set;
        private CurveSet _curveSet;
        
        /// <summary>
        /// The unlocked test keeps the already-unpacked path free of locking. The repeated test
        /// inside the LockSync scope stops a thread that passed the outer test while another was
        /// unpacking from decoding the buffer a second time.
        /// </summary>
        private void Unpack()
        {
            if(_desc == null)
            {
                using(LockSync lck = new LockSync(_sync))
                {
                    if(_desc == null)
                    {
                        GeomDesc desc = new GeomDesc(_callback, _data);
                        // Two entries of _coords make one coordinate, so 10 values give cs = 5 and
                        // the whole-geometry views cover indices 0 to 4.
                        int cs = desc._coords.Length / 2;
                        
                        _branchSet = new BranchSet(desc);
                        _coordSet = new CoordSet(desc, 0, cs);
                        // Optional parts: a missing z array or curve array leaves the matching
                        // view null, so callers must check before indexing Coord3s or Curves.
                        _coord3Set = desc._zs == null ? null : new Coord3Set(desc, 0, cs);
                        _curveSet = desc._glues == null ? null : new CurveSet(desc, 0, cs);
                        
                        // Published last: if _desc were assigned before the views, another thread
                        // could skip the lock at the outer check and read a still-null _branchSet
                        // or _coordSet.
                        _desc = desc;
                    }
                }
            }
        }
        
        /// <summary>
        /// The low four bits of the options value hold the geometry type, extracted with
        /// OptsTypeMask; options 19 masks to 3, an area.
        /// </summary>
        internal const int OptsTypePoint = 1;
        internal const int OptsTypeLine = 2;
        internal const int OptsTypeArea = 3;
        internal const int OptsTypeMask = 15;
        
        /// <summary>
        /// Flag bits above the type field: 16 and 32 lie outside mask 15, so options 3 | 16 | 32 =
        /// 51 still masks to area.
        /// </summary>
        internal const int OptsCurves = 16;
        internal const int OptsZ = 32;
        
        #endregion
        
        #region Subobjects
        
        /// <summary>
        /// Window of curve entries [_begin, _end) in the descriptor's curve data, using the same
        /// index range as the coordinates of that window; index 0 maps to entry _begin.
        /// </summary>
        public class CurveSet
        {
            private GeomDesc _desc;
            private int _begin;
            private int _end;
            
            internal CurveSet(GeomDesc desc, int begin, int end)
            {
                _desc = desc;
                _begin = begin;
                _end = end;
            }
            
            public Curve this[int index]
            {
                get
                {
                    GeomDesc desc = _desc;
                    
                    // Indices are relative to the window: with _begin 4 and _end 7, Count is 3,
                    // index 2 reads entry 6, and index 3 or -1 goes to Module1.Error.
                    if(unchecked(index < 0 || _begin + index >= _end))
                            Module1.Error(Module1.qf);
                    
                    int[] shifts = desc._gluesShifts;
                    byte[] data = desc._glues;
                    
                    // Reads the entry at absolute position _begin + index from the curve bytes
                    // together with the shift table.
                    Curve glue = Module1.ReadCurve(desc._callback, data, shifts,
                        _begin + index);
                    // Holds the set reachable until the read has returned.
                    GC.KeepAlive(this);
                    return glue;
                }
            }
            
            public int Count
            {
                get {return _end - _begin;}
            }
        }
        
        /// <summary>
        /// Window of 2D coordinates [_begin, _end); the whole geometry uses 0 to cs and each Branch
        /// uses its own sub-range.
        /// </summary>
        public class CoordSet
        {
            private GeomDesc _desc;
            private int _begin;
            private int _end;
            
            internal CoordSet(GeomDesc desc, int begin, int end)
            {
                _desc = desc;
                _begin = begin;
                _end = end;
            }
            
            public Point<double> this[int index]
            {
                get
                {
                    // The test is in absolute terms, so a window starting at 4 accepts indices 0
                    // to _end - 5.
                    if(unchecked(index < 0 || _begin + index >= _end))
                            Module1.Error(Module1.qf);
                    
                    // Reads the coordinate at absolute index _begin + index from the shared
                    // _coords array.
                    Point<double> point = Module1.GetPoint<double>(_desc._coords, _begin + index);
                    GC.KeepAlive(this);
                    return point;
                }
            }
            
            public int Count
            {
                get {return _end - _begin;}
            }
        }
        
        /// <summary>
        /// COM-visible counterpart of CoordSet: each read goes through the CoordSet bounds check
        /// and boxes the result in a new PointWrapper.
        /// </summary>
        public class CoordSetWrapper
        {
            private CoordSet _items;
            
            internal CoordSetWrapper(CoordSet items)
            {
                _items = items;
            }
            
            public PointWrapper this[int index]
            {
                get {return new PointWrapper(_items[index]);}
            }
            
            public int Count
            {
                get {return _items.Count;}
            }
        }
        
        /// <summary>
        /// Window of 3D coordinates that passes both _coords and _zs to Module1.GetPoint3; created
        /// only when the descriptor has a z array.
        /// </summary>
        public class Coord3Set
        {
            private GeomDesc _desc;
            private int _begin;
            private int _end;
            
            internal Coord3Set(GeomDesc desc, int begin, int end)
            {
                _desc = desc;
                _begin = begin;
                _end = end;
            }
            
            public Point3<double> this[int index]
            {
                get
                {
                    GeomDesc desc = _desc;
                    
                    if(unchecked(index < 0 || _begin + index >= _end))
                            Module1.Error(Module1.qf);
                    
                    Point3<double> coord = Module1.GetPoint3<double>(desc._coords,
                        desc._zs, _begin + index);
                    GC.KeepAlive(this);
                    return coord;
                }
            }
            
            public int Count
            {
                get {return _end - _begin;}
            }
        }
        
        /// <summary>
        /// COM-visible counterpart of Coord3Set, producing a new Point3Wrapper on every read.
        /// </summary>
        public class Coord3SetWrapper
        {
            private Coord3Set _items;
            
            internal Coord3SetWrapper(Coord3Set items)
            {
                _items = items;
            }
            
            public Point3Wrapper this[int index]
            {
                get {return new Point3Wrapper(_items[index]);}
            }
            
            public int Count
            {
                get {return _items.Count;}
            }
        }
        
        /// <summary>
        /// One contiguous run of coordinates [_begin, _end) in the geometry, with views limited to
        /// that run; Begin and End expose the absolute bounds.
        /// </summary>
        public class Branch
        {
            private GeomDesc _desc;
            private int _begin;
            private int _end;
            
            private CoordSet _coordSet;
            private Coord3Set _coord3Set; //Nulls if not present
            private CurveSet _curveSet; //Nulls if not present
            
            internal Branch(GeomDesc desc, int begin, int end)
            {
                _desc = desc;
                _begin = begin;
                _end = end;
                
                // The views share the descriptor arrays with the geometry-wide views; only the
                // range differs.
                _coordSet = new CoordSet(desc, begin, end);
                _coord3Set = desc._zs == null ? null : new Coord3Set(desc,
                    begin, end);
                _curveSet = desc._glues == null ? null : new CurveSet(desc,
                    begin, end);
            }
            
            public int Begin
            {
                get {return _begin;}
            }
            
            public int End
            {
                get {return _end;}
            }
            
            [ComVisible(false)]
            public CoordSet Coords
            {
                get {return _coordSet;}
            }
            
            /// <summary>
            /// Returns a new wrapper on each call around the same CoordSet.
            /// </summary>
            public CoordSetWrapper CoordObjs
            {
                get {return new CoordSetWrapper(_coordSet);}
            }
            
            [ComVisible(false)]
            public Coord3Set Coord3s
            {
                get {return _coord3Set;}
            }
            
            public Coord3SetWrapper Coord3Objs
            {
                get {return new Coord3SetWrapper(_coord3Set);}
            }
            
            public CurveSet Curves
            {
                get {return _curveSet;}
            }
        }
        
        /// <summary>
        /// _branches holds the exclusive end index of each branch, so branch i runs from the
        /// previous entry (or 0 for the first) to entry i.
        /// </summary>
        public class BranchSet
        {
            private GeomDesc _desc;
            
            internal BranchSet(GeomDesc desc)
            {
                _desc = desc;
            }
            
            public Branch this[int index]
            {
                get
                {
                    GeomDesc desc = _desc;
                    
                    // For _branches = {4, 9}: index 0 gives [0, 4), index 1 gives [4, 9), and
                    // Count is 2. There is no explicit range test; an index below 0 or of Count or
                    // more fails at the array access with IndexOutOfRangeException.
                    int begin = index <= 0 ? 0 : desc._branches[index - 1];
                    int end = desc._branches[index];
                    // Each access builds a new Branch, so two reads of the same index return
                    // distinct objects.
                    return new Branch(desc, begin, end);
                }
            }
            
            public int Count
            {
                get {return _desc._branches.Length;}
            }
        }
        #endregion

        /// <summary>
        /// Every public property calls Unpack first, so decoding happens on whichever property is
        /// read first; the value holds the type in its low four bits plus flag bits.
        /// </summary>
        public int Opts
        {
            get
            {
                Unpack();
                return Thread.VolatileRead(ref _desc._opts);
            }
        }
        
        /// <summary>
        /// Yields "point", "line" or "area", or an empty string when the masked type is none of
        /// these.
        /// </summary>
        public string Type
        {
            get
            {
                Unpack();
                return GetTypeName(Thread.VolatileRead(ref _desc._opts) &
                    OptsTypeMask);
            }
        }
        
        /// <summary>
        /// IsArea, IsLine and IsPoint compare only the masked type, so flag bits such as 16 do not
        /// affect them; the result is marshalled as a one-byte bool.
        /// </summary>
        public bool IsArea
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                Unpack();
                return (Thread.VolatileRead(ref _desc._opts) & OptsTypeMask)
                    == OptsTypeArea;
            }
        }
        
        public bool IsLine
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                Unpack();
                return (Thread.VolatileRead(ref _desc._opts) & OptsTypeMask)
                    == OptsTypeLine;
            }
        }
        
        public bool IsPoint
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                Unpack();
                return (Thread.VolatileRead(ref _desc._opts) & OptsTypeMask)
                    == OptsTypePoint;
            }
        }
        
        /// <summary>
        /// Tests for the curve array itself rather than an option flag, the same condition Unpack
        /// uses to create Curves; HasZ does the same with the z array.
        /// </summary>
        public bool HasCurves
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                Unpack();
                return Volatile.Read(ref _desc._glues) != null;
            }
        }
        
        public bool HasZ
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                Unpack();
                return Volatile.Read(ref _desc._zs) != null;
            }
        }
        
        /// <summary>
        /// The same BranchSet instance is returned on every call after unpacking.
        /// </summary>
        public BranchSet Branches
        {
            get
            {
                Unpack();
                return _branchSet;
            }
        }
        
        /// <summary>
        /// Hidden from COM because its element type is generic; COM clients use CoordObjs.
        /// </summary>
        [ComVisible(false)]
        public CoordSet Coords
        {
            get
            {
                Unpack();
                return _coordSet;
            }
        }
        
        /// <summary>
        /// A new wrapper on each call, sharing the cached CoordSet.
        /// </summary>
        public CoordSetWrapper CoordObjs
        {
            get
            {
                Unpack();
                return new CoordSetWrapper(_coordSet);
            }
        }
        
        /// <summary>
        /// Null when the geometry has no z values.
        /// </summary>
        [ComVisible(false)]
        public Coord3Set Coord3s
        {
            get
            {
                Unpack();
                return _coord3Set;
            }
        }
        
        public Coord3SetWrapper Coord3Objs
        {
            get
            {
                Unpack();
                return new Coord3SetWrapper(_coord3Set);
            }
        }
        
        /// <summary>
        /// Null when the geometry has no curve data.
        /// </summary>
        public CurveSet Curves
        {
            get
            {
                Unpack();
                return _curveSet;
            }
        }

        /// <summary>
        /// Returns a copy so callers cannot alter the buffer this instance decodes from.
        /// </summary>
        public byte[] GetBytes()
        {
            return (byte[])_data.Clone();
        }
        
        /// <summary>
        /// Returns the held array without copying; changes to it are visible to this instance,
        /// including to Unpack if it has not run yet.
        /// </summary>
        internal byte[] GetData()
        {
            return _data;
        }
        
        /// <summary>
        /// Case-insensitive, culture-invariant match: "Area" and "AREA" give 3; null or any other
        /// text gives -1.
        /// </summary>
        internal static int GetTypeInternal(string type)
        {
            if(type == null)
                return -1;
            else if(string.Equals(type, "point", StringComparison.InvariantCultureIgnoreCase))
                return OptsTypePoint;
            else if(string.Equals(type, "line", StringComparison.InvariantCultureIgnoreCase))
                return OptsTypeLine;
            else if(string.Equals(type, "area", StringComparison.InvariantCultureIgnoreCase))
                return OptsTypeArea;
            else
                return -1;
        }
        
        /// <summary>
        /// Inverse of GetTypeInternal for the three known codes; -1 or any other value yields an
        /// empty string, and GetTypeName(GetTypeInternal("LINE")) is "line".
        /// </summary>
        internal static string GetTypeName(int type)
        {
            if(type == OptsTypePoint)
                return "point";
            else if(type == OptsTypeLine)
                return "line";
            else if(type == OptsTypeArea)
                return "area";
            else
                return "";
        }
        
        /// <summary>
        /// Only stores the inputs; decoding waits until the first property read runs Unpack.
        /// </summary>
        internal Geom(Wrappers.Callback callback, byte[] data)
        {
            _callback = callback;
            _data = data;
            _sync = new object();
        }
    }
}
