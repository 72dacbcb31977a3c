/*
 * Wraps an encoded raster tile and decodes it on first property read. Unpack builds a TileDesc
 * from the buffer and callback, then picks a typed pixel view from the element type of the value
 * array and the component count of the tile type, plus a mask view over the per-pixel mask bytes.
 * Every view turns pixel (x, y) into the row-major index y * width + x after an unsigned bounds
 * check. Generic views are hidden from COM, and PixelSetWrapper exposes any view through
 * object-returning GetPixel.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using l;

namespace Callaren
{
    public unsafe class Tile
    {
        #region Members
        private Wrappers.Callback _callback;
        /// <summary>
        /// Encoded tile as given to the constructor; decoded only when Unpack runs.
        /// </summary>
        private byte[] _data;
        private object _sync;
        /// <summary>
        /// Null until Unpack finishes; volatile so a thread that sees it set also sees _pixelSet
        /// and _pixelSetMasks.
        /// </summary>
        private volatile TileDesc _desc; 
        
        /// <summary>
        /// Null when the value array has an element type that CreatePixelSet does not handle.
        /// </summary>
        private PixelSetObject _pixelSet;
        private PixelSetMask _pixelSetMasks;

        /// <summary>
        /// Component counts from Module1.GetValueSize that select a vector pixel view.
        /// </summary>
        private const int TypePoint = 2;
        private const int TypePoint3 = 3;
        private const int TypePoint4 = 4;

        /// <summary>
        /// Chooses the pixel view from the component count that Module1.GetValueSize derives from the tile
        /// type. Counts other than 2, 3 or 4 are read as single numbers.
        /// </summary>
        private static PixelSetObject CreatePixelSetPartial<T>(TileDesc desc)
        {
            int type = Module1.GetValueSize(desc._type);
            if (type == TypePoint)
                return new PixelSetPoint<T>(desc);
            else if (type == TypePoint3)
                return new PixelSetPoint3<T>(desc);
            else if (type == TypePoint4)
                return new PixelSetPoint4<T>(desc);
            else
                return new PixelSetNumber<T>(desc);
        }
        
        /// <summary>
        /// Dispatches on the runtime array type of _values: float, double and the signed and
        /// unsigned 8-, 16-, 32- and 64-bit integers; any other type returns null, and Pixels is
        /// then null.
        /// </summary>
        private static PixelSetObject CreatePixelSet(TileDesc desc)
        {
            Type type = desc._values.GetType();
            
            if(type == typeof(float[]))
                return CreatePixelSetPartial<float>(desc);
            else if(type == typeof(double[]))
                return CreatePixelSetPartial<double>(desc);
            else if(type == typeof(sbyte[]))
                return CreatePixelSetPartial<sbyte>(desc);
            else if(type == typeof(byte[]))
                return CreatePixelSetPartial<byte>(desc);
            else if(type == typeof(short[]))
                return CreatePixelSetPartial<short>(desc);
            else if(type == typeof(ushort[]))
                return CreatePixelSetPartial<ushort>(desc);
            else if(type == typeof(int[]))
                return CreatePixelSetPartial<int>(desc);
            else if(type == typeof(uint[]))
                return CreatePixelSetPartial<uint>(desc);
            else if(type == typeof(long[]))
                return CreatePixelSetPartial<long>(desc);
            else if(type == typeof(ulong[]))
                return CreatePixelSetPartial<ulong>(desc);
            else
                return null;
        }
        
        /// <summary>
        /// Same double-checked pattern as in Geom: the outer test avoids locking once decoded, the
        /// inner test stops a second decode by a thread that waited, and _desc is assigned after
        /// both views so the unlocked path never sees them unset.
        /// </summary>
        private void Unpack()
        {
            if(_desc == null)
            {
                using(LockSync lck = new LockSync(_sync))
                {
                    if(_desc == null)
                    {
                        TileDesc desc = new TileDesc(_callback, _data);
                        
                        _pixelSet = CreatePixelSet(desc);
                        _pixelSetMasks = new PixelSetMask(desc);
                        
                        _desc = desc;
                    }
                }
            }
        }
        #endregion
        
        #region Subobjects
        
        /// <summary>
        /// Untyped access used by PixelSetWrapper; each implementation returns the pixel boxed or
        /// converted with ToObject.
        /// </summary>
        public interface PixelSetObject
        {
            object GetPixel(int x, int y);
        }
        
        public interface PixelSet<T> : PixelSetObject
        {
            T this[int x, int y] {get;}
        }
        
        /// <summary>
        /// Two-component pixels; width, height and the value array are copied from the descriptor
        /// at construction.
        /// </summary>
        public class PixelSetPoint<T> : PixelSet<Point<T>>
        {
            int _cx;
            int _cy;
            
            T[] _values;
            
            internal PixelSetPoint(TileDesc desc)
            {
                _cx = desc._cx;
                _cy = desc._cy;
                // The cast matches because CreatePixelSet chose T from this same array's runtime
                // type.
                _values = (T[]) desc._values;
            }
            
            public virtual Point<T> this[int x, int y]
            {
                get
                {
                    int cx = _cx; // Reordered intentionally for wrap checking optimization
                    // Casting to uint turns any negative coordinate into 2147483648 or more, so
                    // one comparison per axis rejects both negative and too-large values; with
                    // width 4, x = -1 becomes 4294967295 and fails.
                    if(unchecked((uint) x >= (uint) cx || (uint) y >= (uint) _cy))
                        Module1.Error(Module1.qf);
                    
                    // Row-major pixel index: with width 4, pixel (1, 2) is 2 * 4 + 1 = 9, which is
                    // passed to Module1.GetPoint.
                    Point<T> value = Module1.GetPoint<T>(_values, y * cx + x);
                    
                    GC.KeepAlive(this);
                    
                    return value;
                }
            }
            
            public virtual object GetPixel(int x, int y)
            {
                Point<T> pt = this[x, y];
                return pt.ToObject();
            }
        }
        
        /// <summary>
        /// Three-component variant of PixelSetPoint with the same bounds check and pixel index.
        /// </summary>
        public class PixelSetPoint3<T> : PixelSet<Point3<T>>
        {
            int _cx;
            int _cy;
            
            T[] _values;
            
            internal PixelSetPoint3(TileDesc desc)
            {
                _cx = desc._cx;
                _cy = desc._cy;
                _values = (T[]) desc._values;
            }
            
            public virtual Point3<T> this[int x, int y]
            {
                get
                {
                    int cx = _cx; // Reordered intentionally for wrap checking optimization
                    if(unchecked((uint) x >= (uint) cx || (uint) y >= (uint) _cy))
                        Module1.Error(Module1.qf);
                    
                    Point3<T> value = Module1.GetPoint3<T>(_values, y * cx + x);
                    
                    GC.KeepAlive(this);
                    
                    return value;
                }
            }
            
            public virtual object GetPixel(int x, int y)
            {
                Point3<T> pt = this[x, y];
                return pt.ToObject();
            }
        }
        
        /// <summary>
        /// Four-component variant of PixelSetPoint with the same bounds check and pixel index.
        /// </summary>
        public class PixelSetPoint4<T> : PixelSet<Point4<T>>
        {
            int _cx;
            int _cy;
            
            T[] _values;
            
            internal PixelSetPoint4(TileDesc desc)
            {
                _cx = desc._cx;
                _cy = desc._cy;
                _values = (T[]) desc._values;
            }
            
            public virtual Point4<T> this[int x, int y]
            {
                get
                {
                    int cx = _cx; // Reordered intentionally for wrap checking optimization
                    if(unchecked((uint) x >= (uint) cx || (uint) y >= (uint) _cy))
                        Module1.Error(Module1.qf);
                    
                    Point4<T> value = Module1.GetPoint4<T>(_values, y * cx + x);
                    
                    GC.KeepAlive(this);
                    
                    return value;
                }
            }
            
            public virtual object GetPixel(int x, int y)
            {
                Point4<T> pt = this[x, y];
                return pt.ToObject();
            }
        }
        
        /// <summary>
        /// Single-value pixels: the index y * cx + x addresses _values directly, one element per
        /// pixel.
        /// </summary>
        public class PixelSetNumber<T> : PixelSet<T>
        {
            int _cx;
            int _cy;
            
            T[] _values;
            
            internal PixelSetNumber(TileDesc desc)
            {
                _cx = desc._cx;
                _cy = desc._cy;
                _values = (T[]) desc._values;
            }
            
            public virtual unsafe T this[int x, int y]
            {
                get
                {
                    int cx = _cx; // Reordered intentionally for wrap checking optimization
                    if(unchecked((uint) x >= (uint) cx || (uint) y >= (uint) _cy))
                        Module1.Error(Module1.qf);
                    
                    T value = _values[y * cx + x];
                    
                    GC.KeepAlive(this);
                    
                    return value;
                }
            }
            
            public virtual object GetPixel(int x, int y)
            {
                // Boxes the value; with T = float the result is a boxed float.
                return this[x, y];
            }
        }
        
        /// <summary>
        /// One mask byte per pixel, read as true when nonzero; Unpack creates this view for every
        /// tile, whatever the value type.
        /// </summary>
        public class PixelSetMask : PixelSet<bool>
        {
            int _cx;
            int _cy;
            byte[] _masks;
            
            internal PixelSetMask(TileDesc desc)
            {
                _cx = desc._cx;
                _cy = desc._cy;
                _masks = desc._masks;
            }
            
            public virtual unsafe bool this[int x, int y]
            {
                [return: MarshalAs(UnmanagedType.U1)]
                get
                {
                    int cx = _cx; // Reordered intentionally for wrap checking optimization
                    if(unchecked((uint) x >= (uint) cx || (uint) y >= (uint) _cy))
                        Module1.Error(Module1.qf);
                    
                    bool value = _masks[y * cx + x] != 0;
                    
                    GC.KeepAlive(this);
                    
                    return value;
                }
            }
            
            public virtual object GetPixel(int x, int y)
            {
                return this[x, y];
            }
        }
        
        /// <summary>
        /// Adapts any PixelSetObject to an object-typed indexer for COM; bounds checking and
        /// conversion stay in the wrapped view.
        /// </summary>
        public class PixelSetWrapper : PixelSet<object>
        {
            PixelSetObject _items;
            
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
            }
            
            public virtual object GetPixel(int x, int y)
            {
                return this[x, y];
            }
        }
        #endregion
        
        #region Properties
        /// <summary>
        /// Width and Height come from the decoded descriptor, so reading either one triggers
        /// Unpack.
        /// </summary>
        public int Width
        {
            get
            {
                Unpack();
                return Thread.VolatileRead(ref _desc._cx);
            }
        }
        
        public int Height
        {
            get
            {
                Unpack();
                return Thread.VolatileRead(ref _desc._cy);
            }
        }
        
        /// <summary>
        /// Typed view hidden from COM; null for value arrays that CreatePixelSet does not handle.
        /// </summary>
        [ComVisible(false)]
        public PixelSetObject Pixels
        {
            get
            {
                Unpack();
                return _pixelSet;
            }
        }
        
        /// <summary>
        /// Returns a new wrapper on each call around the cached view.
        /// </summary>
        public PixelSetWrapper PixelObjs
        {
            get
            {
                Unpack();
                return new PixelSetWrapper(_pixelSet);
            }
        }
        
        /// <summary>
        /// Same instance on every call after unpacking.
        /// </summary>
        public PixelSetMask PixelMissingMasks
        {
            get
            {
                Unpack();
                return _pixelSetMasks;
            }
        }
        
        /// <summary>
        /// Converts the raw type code with Module1.TypeRawToName; KeepAlive holds this tile
        /// reachable until the conversion returns.
        /// </summary>
        public string Type
        {
            get
            {
                Unpack();
                string ret = Module1.TypeRawToName(Thread.VolatileRead(ref _desc._type),
                    true);
                GC.KeepAlive(this);
                return ret;
            }
        }
        
        /// <summary>
        /// CLR type looked up from the same raw code by Module1.GetTypeById.
        /// </summary>
        [ComVisible(false)]
        public Type TypeClr
        {
            get
            {
                Unpack();
                Type ret = Module1.GetTypeById(Thread.VolatileRead(ref _desc._type));
                GC.KeepAlive(this);
                return ret;
            }
        }
        
        /// <summary>
        /// Raw code for internal callers, without name conversion.
        /// </summary>
        internal int TypeRaw
        {
            get
            {
                Unpack();
                return Thread.VolatileRead(ref _desc._type);
            }
        }
        #endregion
        #region methods
        
        /// <summary>
        /// Returns a copy, so callers cannot change the buffer this tile decodes from.
        /// </summary>
        public byte[] GetBytes()
        {
            return (byte[])_data.Clone();
        }
        
        /// <summary>
        /// Returns the held array itself, not a copy.
        /// </summary>
        internal byte[] GetData()
        {
            return _data;
        }

        /// <summary>
        /// Stores the inputs only; decoding is deferred to Unpack.
        /// </summary>
        internal Tile(Wrappers.Callback callback, byte[] data)
        {
            _callback = callback;
            _data = data;
            _sync = new object();
        }
    }
    #endregion
}
