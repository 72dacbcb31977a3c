using System;
using System.Runtime.InteropServices;
using Wrappers;

namespace Callaren;

/// <summary>
/// Holds one tile while it is being built. StartTile and StartTileCopy replace the descriptor, the
/// pixel set and the mask set together. EndTile packs the descriptor and then drops it.
/// </summary>
public class TileBuilder : IDisposable
{
    #region Fields

    Callback? _callback;
    TileDesc? _desc;
    TileBuilder.PixelSetObject? _pixelSet;
    TileBuilder.PixelSetMask? _pixelSetMasks;

    #endregion

    /// <summary>
    /// The component count picks the view. A count of 2, 3 or 4 gives Point, Point3 or Point4
    /// access. Any other count gives one number per pixel.
    /// </summary>
    static PixelSetObject? CreatePixelSetPartial<T>(TileDesc? desc)
    {
        var size = Module1.GetValueSize(desc._type);
        if (size == 2)
            return new PixelSetPoint<T>(desc);
        if (size == 3)
            return new PixelSetPoint3<T>(desc);
        if (size == 4)
            return new PixelSetPoint4<T>(desc);
        return new PixelSetNumber<T>(desc);
    }

    /// <summary>
    /// Dispatches on the runtime element type of the values array. This keeps T equal to that
    /// element type, so the (T[]) casts in the pixel set constructors succeed. Any other array type
    /// yields null, which leaves Pixels null.
    /// </summary>
    static PixelSetObject? CreatePixelSet(TileDesc? desc)
    {
        var valueType = desc._values.GetType();
        if (valueType == typeof(float[]))
            return CreatePixelSetPartial<float>(desc);
        if (valueType == typeof(double[]))
            return CreatePixelSetPartial<double>(desc);
        if (valueType == typeof(sbyte[]))
            return CreatePixelSetPartial<sbyte>(desc);
        if (valueType == typeof(byte[]))
            return CreatePixelSetPartial<byte>(desc);
        if (valueType == typeof(short[]))
            return CreatePixelSetPartial<short>(desc);
        if (valueType == typeof(ushort[]))
            return CreatePixelSetPartial<ushort>(desc);
        if (valueType == typeof(int[]))
            return CreatePixelSetPartial<int>(desc);
        if (valueType == typeof(uint[]))
            return CreatePixelSetPartial<uint>(desc);
        if (valueType == typeof(long[]))
            return CreatePixelSetPartial<long>(desc);
        if (valueType == typeof(ulong[]))
            return CreatePixelSetPartial<ulong>(desc);

        return null;
    }

    #region Methods

    internal TileBuilder(Callback callback)
    {
        _callback = callback;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Returns 0 before the first StartTile and after EndTile.
    /// </summary>
    public int Width
    {
        get
        {
            if (_desc == null)
                return 0;

            return _desc._cx;
        }
    }

    public int Height
    {
        get
        {
            if (_desc == null)
                return 0;

            return _desc._cy;
        }
    }

    public string? Type
    {
        get
        {
            // The finally block runs GC.KeepAlive on every return path, including the early null
            // return. This keeps the builder reachable until the call ends.
            try
            {
                if (_desc == null)
                    return null;

                return Module1.TypeRawToName(_desc._type, true);
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }
    }

    /// <summary>
    /// Returns the tile's component type.
    /// </summary>
    /// <remarks>
    /// Do not use from VBA.
    /// </remarks>
    [ComVisible(false)]
    public Type? TypeClr
    {
        get
        {
            try
            {
                if (_desc == null)
                    return null;

                return Module1.GetTypeById(_desc._type);
            }
            finally
            {
                GC.KeepAlive(this);
            }
        }
    }

    [ComVisible(false)]
    public PixelSetObject? Pixels => _pixelSet;

    /// <summary>
    /// A new wrapper is built on each read. It stays bound to the pixel set that was current at
    /// that moment. After another StartTile, an older wrapper still writes to the previous set.
    /// </summary>
    public PixelSetWrapper? PixelObjs => new PixelSetWrapper(_pixelSet);

    public PixelSetMask? PixelMissingMasks => _pixelSetMasks;

    #endregion

    #region Methods

    /// <summary>
    /// Starts a new tile with the specified component type.
    /// </summary>
    /// <param name="type">Allowed types are:
    ///     <list type="bullet">
    ///         <item>
    ///             <typeparamref name="Number">numeric type</typeparamref>
    ///         </item>
    ///         <item>
    ///             <typeparamref name="Point">Point</typeparamref>
    ///         </item>
    ///         <item>
    ///             <typeparamref name="Point">Point3</typeparamref>
    ///         </item>
    ///         <item>
    ///             <typeparamref name="Point">Point4</typeparamref>
    ///         </item>
    ///     </list>
    /// </param>
    /// <remarks>
    /// This method is not exposed to VBA.
    /// </remarks>
    [ComVisible(false)]
    public void StartTile(int width, int height, Type? type)
    {
        // The CLR type is mapped to the integer type code. StartTileCore rejects negative codes.
        StartTileCore(width, height, Module1.GetTypeId(type));
        GC.KeepAlive(this);
    }

    public void StartTile(int width, int height, string? type)
    {
        StartTileCore(width, height, Module1.TypeNameToRaw(type, true));
        GC.KeepAlive(this);
    }

    internal void StartTileCore(int width, int height, int type)
    {
        // Negative type codes are rejected before the descriptor and the pixel sets are replaced.
        if (type < 0)
            Module1.Error(Module1.qc);

        // The descriptor is created first. Both pixel sets copy its size and write into its
        // arrays, so EndTile packs whatever was written through them.
        var desc = new TileDesc(_callback, width, height, type);

        _desc = desc;
        _pixelSet = CreatePixelSet(desc);
        _pixelSetMasks = new PixelSetMask(_desc);
    }

    /// <summary>
    /// Starts a new tile by cloning an existing tile.
    /// </summary>
    /// <remarks>
    /// This is the VBA-compatible version of the method that does not require a class.
    /// </remarks>
    /// <param name="tile">Tile to copy properties from.</param>
    public void StartTileCopy(object? tile)
    {
        // Any argument that is not a Tile becomes null here.
        StartTileCopyCore(tile as Tile);
    }

    /// <summary>
    /// Starts a new tile by cloning an existing tile.
    /// </summary>
    /// <remarks>
    /// This is the CLR version of the method.
    /// </remarks>
    /// <param name="tile">Tile to copy properties from.</param>
    [ComVisible(false)]
    public void StartTileCopy(Tile? tile)
    {
        StartTileCopyCore(tile);
    }

    /// <summary>
    /// A null tile is rejected before the descriptor and the pixel sets are replaced.
    /// </summary>
    internal void StartTileCopyCore(Tile? tile)
    {
        if (tile == null)
            Module1.Error(Module1.qc);

        var desc = new TileDesc(_callback, tile.GetData());

        _desc = desc;
        _pixelSet = CreatePixelSet(desc);
        _pixelSetMasks = new PixelSetMask(_desc);
    }

    /// <summary>
    /// Returns null when no tile is in progress. A second EndTile without a new start also returns
    /// null.
    /// </summary>
    public Tile? EndTile()
    {
        if (_desc == null)
            return null;

        // Packs first, then clears the descriptor. Clearing first would lose the data.
        var data = _desc.Pack();
        _desc = null;

        return new Tile(_callback, data);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Dispose(bool) is virtual, so subclasses can release their own resources through this path.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Provides boxed access to tile pixels.
    /// </summary>
    public interface PixelSetObject
    {
        object GetPixel(int x, int y);
        void SetPixel(int x, int y, object value);
    }

    /// <summary>
    /// Allows value-type access to tile pixels.
    /// </summary>
    /// <remarks>
    /// This type exists in order to provide indexed pixel access in a strongly-typed manner.
    /// You cannot create this object on your own, it is returned by properties in the <see cref="TileBuilder"/> and the <see cref="Tile"/> accessor classes.
    /// </remarks>
    public interface PixelSet<T> : PixelSetObject
    {
        T this[int x, int y] { get; set; }
    }

    // This class is exposed to VBA as-is, so it is not required to create a CLR-only wrapper
    public class PixelSetMask : PixelSet<bool>
    {
        private readonly int _cx;
        private readonly int _cy;
        private readonly byte[] _masks;

        internal PixelSetMask(TileDesc desc)
        {
            _cx = desc._cx;
            _cy = desc._cy;
            _masks = desc._masks;
        }

        public virtual bool this[int x, int y]
        {
            get
            {
                var cx = _cx;
                // Both axes are checked separately. Checking only the flat index would let x >=
                // width wrap silently into the next row.
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                // Flat index is width * y + x. For example, with width 4, pixel (1, 2) is element
                // 9.
                var result = _masks[cx * y + x] != 0;
                GC.KeepAlive(this);
                return result;
            }

            set
            {
                // True is stored as 255.
                var val = value ? (byte)255 : (byte)0;

                var cx = _cx;
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                _masks[cx * y + x] = val;
            }
        }

        public virtual object GetPixel(int x, int y)
        {
            return this[x, y];
        }

        public virtual void SetPixel(int x, int y, object value)
        {
            // The value must be a boxed bool, or the cast throws InvalidCastException.
            this[x, y] = (bool)value;
        }
    }

    /// <summary>
    /// Exposes tile components as an indexed array of numbers of type <typeparamref name="T"/>.
    /// </summary>
    /// <remarks>
    /// This class exists to allow numeric indexed pixel access to component types exposed as primitive integer or floating point types
    /// in an optimal way, without resorting to boxing and obtaining values as objects.
    /// For safety reasons, this class performs index checking.
    /// </remarks>
    public class PixelSetNumber<T> : PixelSet<T>
    {
        /// <summary>
        /// Holds one array element per pixel. The array is the descriptor's own values array, not a
        /// copy of it.
        /// </summary>
        private readonly int _cx;
        private readonly int _cy;
        private readonly T[] _values;

        public virtual T this[int x, int y]
        {
            get
            {
                var cx = _cx;
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                var result = _values[cx * y + x];
                GC.KeepAlive(this);
                return result;
            }

            set
            {
                var cx = _cx;
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                _values[cx * y + x] = value;
            }
        }

        internal PixelSetNumber(TileDesc desc)
        {
            _cx = desc._cx;
            _cy = desc._cy;
            _values = (T[])desc._values;
        }

        public virtual object GetPixel(int x, int y)
        {
            return this[x, y];
        }

        public virtual void SetPixel(int x, int y, object value)
        {
            // ChangeType converts the boxed argument to T before the range check and the store.
            this[x, y] = Module1.ChangeType<T>(value);
        }
    }

    /// <summary>
    /// Provides indexed pixel access with the <see cref="Point{T}"/> type.
    /// </summary>
    public class PixelSetPoint<T> : PixelSet<Point<T>>
    {
        /// <summary>
        /// The pixel index width * y + x is passed to GetPoint and SetPoint, which map it onto the
        /// underlying component array.
        /// </summary>
        private readonly int _cx;
        private readonly int _cy;
        private readonly T[] _values;

        public virtual Point<T> this[int x, int y]
        {
            get
            {
                var cx = _cx;
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                var result = Module1.GetPoint<T>(_values, cx * y + x);
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                var cx = _cx;
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                Module1.SetPoint(_values, cx * y + x, value);
            }
        }

        internal PixelSetPoint(TileDesc desc)
        {
            _cx = desc._cx;
            _cy = desc._cy;
            _values = (T[])desc._values;
        }

        public virtual object GetPixel(int x, int y)
        {
            // ToObject turns the typed point into a plain object for callers that cannot use
            // generics.
            var pt = this[x, y];
            var result = pt.ToObject();
            GC.KeepAlive(this);
            return result;
        }

        public virtual void SetPixel(int x, int y, object value)
        {
            this[x, y] = Module1.ToPointOf<T>(value);
        }
    }

    /// <summary>
    /// Provides indexed pixel access with the <see cref="Point3{T}"/> type.
    /// </summary>
    public class PixelSetPoint3<T> : PixelSet<Point3<T>>
    {
        private readonly int _cx;
        private readonly int _cy;
        private readonly T[] _values;

        public virtual Point3<T> this[int x, int y]
        {
            get
            {
                var cx = _cx;
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                var result = Module1.GetPoint3<T>(_values, cx * y + x);
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                var cx = _cx;
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                Module1.SetPoint3(_values, cx * y + x, value);
            }
        }

        internal PixelSetPoint3(TileDesc desc)
        {
            _cx = desc._cx;
            _cy = desc._cy;
            _values = (T[])desc._values;
        }

        public virtual object GetPixel(int x, int y)
        {
            var pt = this[x, y];
            var result = pt.ToObject();
            GC.KeepAlive(this);
            return result;
        }

        public virtual void SetPixel(int x, int y, object value)
        {
            this[x, y] = Module1.ToPoint3Of<T>(value);
        }
    }

    /// <summary>
    /// Provides indexed pixel access with the <see cref="Point4{T}"/> type.
    /// </summary>
    public class PixelSetPoint4<T> : PixelSet<Point4<T>>
    {
        private readonly int _cx;
        private readonly int _cy;
        private readonly T[] _values;

        public virtual Point4<T> this[int x, int y]
        {
            get
            {
                var cx = _cx;
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                var result = Module1.GetPoint4<T>(_values, cx * y + x);
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                var cx = _cx;
                if (x < 0 || x >= cx || y < 0 || y >= _cy)
                    Module1.Error(Module1.qf);

                Module1.SetPoint4(_values, cx * y + x, value);
            }
        }

        internal PixelSetPoint4(TileDesc desc)
        {
            _cx = desc._cx;
            _cy = desc._cy;
            _values = (T[])desc._values;
        }

        public virtual object GetPixel(int x, int y)
        {
            var pt = this[x, y];
            var result = pt.ToObject();
            GC.KeepAlive(this);
            return result;
        }

        public virtual void SetPixel(int x, int y, object value)
        {
            this[x, y] = Module1.ToPoint4Of<T>(value);

        }
    }

    /// <summary>
    /// Provides value-boxing access to pixels.
    /// </summary>
    /// <remarks>
    /// This type exists as a wrapper of <see cref="TileBuilder.PixelSetObject"/> for languages that don't support generics (i.e. VBA).
    /// </remarks>
    public class PixelSetWrapper : PixelSet<object?>
    {
        /// <summary>
        /// Does no range checking of its own. Every call is delegated to the wrapped pixel set,
        /// which performs the checks.
        /// </summary>
        private readonly PixelSetObject? _items;

        internal PixelSetWrapper(PixelSetObject? items)
        {
            _items = items;
        }

        public virtual object? this[int x, int y]
        {
            get
            {
                var result = _items.GetPixel(x, y);
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                _items.SetPixel(x, y, value);
                GC.KeepAlive(this);
            }
        }

        public virtual object? GetPixel(int x, int y)
        {
            return this[x, y];
        }

        public virtual void SetPixel(int x, int y, object? value)
        {
            this[x, y] = value;
        }
    }

    #endregion
}
