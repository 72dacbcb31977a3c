/*
 * Gives lazy access to a raster tile held as a byte buffer. On first use the bytes are parsed
 * once, under a lock, into a TileDesc. The matching pixel view is then chosen from the runtime
 * element type of the value array and the number of values per pixel. Every view addresses pixels
 * in row-major order as cx * y + x and checks x and y against the tile size. Typed views also
 * expose a boxed GetPixel, which PixelSetWrapper uses to return plain objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Callaren {

public class Tile {

    private Wrappers.Callback _callback;
    private byte[] _data;
    private object _sync;
    private volatile TileDesc _desc;

    private Tile.PixelSetObject _pixelSet;
    private Tile.PixelSetMask _pixelSetMasks;

    /// <summary>
    /// Value size selects the view: 2, 3 or 4 give point views of that width, and any other size,
    /// such as 1, gives a scalar view.
    /// </summary>
    private static Tile.PixelSetObject CreatePixelSetPartial<T>(TileDesc desc) {
        switch (Module1.GetValueSize(desc._type)) {
            default     : return new Tile.PixelSetNumber<T>(desc);
            case 2      : return new Tile.PixelSetPoint<T>(desc);
            case 3      : return new Tile.PixelSetPoint3<T>(desc);
            case 4      : return new Tile.PixelSetPoint4<T>(desc);
        }
    }

    /// <summary>
    /// Tests the runtime array type exactly, so the generic views can cast the values array to T[].
    /// Any element type not listed gives null, leaving Pixels null.
    /// </summary>
    private static Tile.PixelSetObject CreatePixelSet(TileDesc desc) {
        System.Type runtimeType = desc._values.GetType();
        if (runtimeType == typeof(float[]))
            return CreatePixelSetPartial<float>(desc);
        if (runtimeType == typeof(double[]))
            return CreatePixelSetPartial<double>(desc);
        if (runtimeType == typeof(sbyte[]))
            return CreatePixelSetPartial<sbyte>(desc);
        if (runtimeType == typeof(byte[]))
            return CreatePixelSetPartial<byte>(desc);
        if (runtimeType == typeof(short[]))
            return CreatePixelSetPartial<short>(desc);
        if (runtimeType == typeof(ushort[]))
            return CreatePixelSetPartial<ushort>(desc);
        if (runtimeType == typeof(int[]))
            return CreatePixelSetPartial<int>(desc);
        if (runtimeType == typeof(uint[]))
            return CreatePixelSetPartial<uint>(desc);
        if (runtimeType == typeof(long[]))
            return CreatePixelSetPartial<long>(desc);
        if (runtimeType == typeof(ulong[]))
            return CreatePixelSetPartial<ulong>(desc);
        return null;
    }

    /// <summary>
    /// Same double-checked pattern as Geom.Unpack. Both views are built before _desc is published,
    /// so lock-free readers never see them unset.
    /// </summary>
    private unsafe void Unpack() {
        if (_desc == null) {
            using (new Handles.LockSync(_sync)) {
                if (_desc == null) {
                    TileDesc desc = new TileDesc(_callback, _data);
                    _pixelSet = CreatePixelSet(desc);
                    _pixelSetMasks = new Tile.PixelSetMask(desc);

                    _desc = desc;
                }
            }
        }
    }

    internal byte[] GetData() {
        return _data;
    }

    /// <summary>
    /// Only stores the buffer and creates the lock. Parsing is deferred to the first getter.
    /// </summary>
    internal Tile(Wrappers.Callback callback, byte[] data) {
        _callback = callback;
        _data = data;
        _sync = new object();
    }

    public int Width {
        get {
            Unpack();
            return Volatile.Read(ref _desc._cx);
        }
    }

    public int Height {
        get {
            Unpack();
            return Volatile.Read(ref _desc._cy);
        }
    }

    [ComVisible(false)] public Tile.PixelSetObject Pixels {
        get {
            Unpack();
            return _pixelSet;
        }
    }

    /// <summary>
    /// Builds a new wrapper on each call that boxes every pixel through GetPixel.
    /// </summary>
    public Tile.PixelSetWrapper PixelObjs {
        get {
            Unpack();
            return new Tile.PixelSetWrapper(_pixelSet);
        }
    }

    public Tile.PixelSetMask PixelMissingMasks {
        get {
            Unpack();
            return _pixelSetMasks;
        }
    }

    public string Type {
        get {
            Unpack();
            string type = Module1.TypeRawToName(Volatile.Read(ref _desc._type), true);
            GC.KeepAlive(this);
            return type;
        }
    }

    [ComVisible(false)] public System.Type TypeClr {
        get {
            Unpack();
            System.Type value = Module1.GetTypeById(Volatile.Read(ref _desc._type));
            GC.KeepAlive(this);
            return value;
        }
    }

    internal int TypeRaw {
        get {
            Unpack();
            return Volatile.Read(ref _desc._type);
        }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the buffer that is still to be parsed.
    /// </summary>
    public byte[] GetBytes() {
        byte[] copy = (byte[]) _data.Clone();
        GC.KeepAlive(this);
        return copy;
    }

    /// <summary>
    /// Reports whether each pixel is marked in the mask: any non-zero byte counts as true.
    /// </summary>
    public class PixelSetMask : Tile.PixelSet<bool> {

        private int _cx;
        private int _cy;
        private byte[] _masks;

        internal PixelSetMask(TileDesc desc) {
            _cx = desc._cx;
            _cy = desc._cy;
            _masks = desc._masks;
        }

        public virtual unsafe bool this[int x, int y] {
           [return: MarshalAs(UnmanagedType.U1)] get {
                int cx = _cx;
                if (((x < 0) || (x >= cx)) || ((y < 0) || (y >= _cy))) Module1.Error(Module1.qf);

                // Row-major lookup: with cx = 4, pixel (1, 2) reads entry 4 * 2 + 1 = 9.
                bool result = _masks[(cx * y) + x] != 0;
                GC.KeepAlive(this);

                return result;
            }
        }

        public virtual object GetPixel(int x, int y) {
            return this[x, y];
        }
    }

    /// <summary>
    /// Scalar pixels, one array element per pixel.
    /// </summary>
    public class PixelSetNumber<T> : Tile.PixelSet<T> {

        private int _cx;
        private int _cy;
        private T[] _values;

        public virtual unsafe T this[int x, int y] {
            get {
                int cx = _cx;
                if (((x < 0) || (x >= cx)) || ((y < 0) || (y >= _cy))) Module1.Error(Module1.qf);

                T result = _values[(cx * y) + x];

                GC.KeepAlive(this);
                return result;
            }

        }

        internal PixelSetNumber(TileDesc desc) {
            _cx = desc._cx;
            _cy = desc._cy;
            // The cast succeeds because CreatePixelSet chose T from the array's exact runtime
            // type.
            _values = (T[]) desc._values;
        }

        public virtual object GetPixel(int x, int y) {
            return this[x, y];
        }
    }

    public class PixelSetPoint<T> : Tile.PixelSet<Point<T>> {

        private int _cx;
        private int _cy;
        private T[] _values;

        public virtual unsafe Point<T> this[int x, int y] {
            get {
                int cx = _cx;
                if (((x < 0) || (x >= cx)) || ((y < 0) || (y >= _cy))) Module1.Error(Module1.qf);

                // Passes the pixel number, not an element offset, to Module1.GetPoint.
                Point<T> result = Module1.GetPoint<T>(_values, (cx * y) + x);
                GC.KeepAlive(this);
                return result;
            }
        }

        internal PixelSetPoint(TileDesc desc) {
            _cx = desc._cx;
            _cy = desc._cy;
            _values = (T[]) desc._values;
        }

        public virtual object GetPixel(int x, int y) {
            Point<T> value = this[x, y];
            // Converts the point struct to its object form for callers without generics.
            object result = value.ToObject();
            GC.KeepAlive(this);
            return result;
        }
    }

    public class PixelSetPoint3<T> : Tile.PixelSet<Point3<T>> {

        private int _cx;
        private int _cy;
        private T[] _values;

        public virtual unsafe Point3<T> this[int x, int y] {
            get {
                int cx = _cx;
                if (((x < 0) || (x >= cx)) || ((y < 0) || (y >= _cy))) Module1.Error(Module1.qf);

                Point3<T> result = Module1.GetPoint3<T>(_values, (cx * y) + x);
                GC.KeepAlive(this);
                return result;
            }
        }

        internal PixelSetPoint3(TileDesc desc) {
            _cx = desc._cx;
            _cy = desc._cy;
            _values = (T[]) desc._values;
        }

        public virtual object GetPixel(int x, int y) {
            Point3<T> value = this[x, y];
            object result = value.ToObject();
            GC.KeepAlive(this);
            return result;
        }
    }

    public class PixelSetPoint4<T> : Tile.PixelSet<Point4<T>> {

        private int _cx;
        private int _cy;
        private T[] _values;

        public virtual unsafe Point4<T> this[int x, int y] {
            get {
                int cx = _cx;
                if (((x < 0) || (x >= cx)) || ((y < 0) || (y >= _cy))) Module1.Error(Module1.qf);

                Point4<T> result = Module1.GetPoint4<T>(_values, (cx * y) + x);
                GC.KeepAlive(this);
                return result;
            }
        }

        internal PixelSetPoint4(TileDesc desc) {
            _cx = desc._cx;
            _cy = desc._cy;
            _values = (T[]) desc._values;
        }

        public virtual object GetPixel(int x, int y) {
            Point4<T> value = this[x, y];
            object result = value.ToObject();
            GC.KeepAlive(this);
            return result;
        }
    }

    /// <summary>
    /// Adapts any typed view to object values by forwarding to its GetPixel. Bounds checks happen
    /// in the wrapped view.
    /// </summary>
    public class PixelSetWrapper : Tile.PixelSet<object> {

        private Tile.PixelSetObject _items;

        internal PixelSetWrapper(Tile.PixelSetObject items) {
            _items = items;
        }

        public virtual object this[int x, int y] {
            get {
                object result = _items.GetPixel(x, y);
                GC.KeepAlive(this);
                return result;
            }
        }

        public virtual object GetPixel(int x, int y) {
            return this[x, y];
        }
    }

    public interface PixelSetObject {
        object GetPixel(int x, int y);
    }

    /// <summary>
    /// Every typed view also implements PixelSetObject, so it can be used untyped through GetPixel.
    /// </summary>
    public interface PixelSet<T> : Tile.PixelSetObject {
        T this[int x, int y] { get; }
    }
}
} // Callaren
