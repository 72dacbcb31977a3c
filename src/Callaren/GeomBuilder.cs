using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using l;

namespace Callaren
{
    public unsafe partial class GeomBuilder : IDisposable
    {
        private Wrappers.Callback _callback;
        /// <summary>
        /// Released by Dispose(true); readonly so the handle object cannot be replaced after
        /// construction.
        /// </summary>
        private readonly HandleGeomBuilder _builder;

        /// <summary>
        /// The type text is mapped by Geom.GetTypeInternal, so "Area" selects 3 and null or
        /// unrecognised text passes -1 to StartGeomCore.
        /// </summary>
        public void StartGeom(string type, [MarshalAs(UnmanagedType.U1)]
            bool z)
        {
            StartGeomCore(Geom.GetTypeInternal(type), z);
        }
        
        /// <summary>
        /// The fixed-type variants skip text parsing; those with the 3 suffix pass z = true.
        /// </summary>
        public void StartGeomArea()
        {
            StartGeomCore(Geom.OptsTypeArea, false);
        }
        
        public void StartGeomArea3()
        {
            StartGeomCore(Geom.OptsTypeArea, true);
        }
        
        public void StartGeomLine()
        {
            StartGeomCore(Geom.OptsTypeLine, false);
        }
        
        public void StartGeomLine3()
        {
            StartGeomCore(Geom.OptsTypeLine, true);
        }
        
        public void StartGeomPoint()
        {
            StartGeomCore(Geom.OptsTypePoint, false);
        }
        
        public void StartGeomPoint3()
        {
            StartGeomCore(Geom.OptsTypePoint, true);
        }
        
        public void AddCoord(object coord)
        {
            // The object is converted first, so AddCoordCore only ever receives a typed Point.
            Point<double> coord1 = Module1.ToPoint(coord);
            AddCoordCore(coord1);
            // Keeps this builder reachable until the core call has returned.
            GC.KeepAlive(this);
        }
        
        [ComVisible(false)]
        public void AddCoord(Point<double> coord)
        {
            AddCoordCore(coord);
        }
        
        public void AddCoord3(object coord)
        {
            Point3<double> coord1 = Module1.ToPoint3(coord);
            AddCoord3Core(coord1);
            GC.KeepAlive(this);
        }
        
        [ComVisible(false)]
        public void AddCoord3(Point3<double> coord)
        {
            AddCoord3Core(coord);
        }
        
        /// <summary>
        /// Each curve method wraps its arguments in a curve object, here CurveCircle, and hands it
        /// to AddCurveCore.
        /// </summary>
        public void AddCurveCircle(object coord)
        {
            Point<double> coord1 = Module1.ToPoint(coord);
            AddCurveCore(new CurveCircle(coord1));
            GC.KeepAlive(this);
        }
        
        [ComVisible(false)]
        public void AddCurveCircle(Point<double> coord)
        {
            AddCurveCore(new CurveCircle(coord));
        }
        
        public void AddCurveCircle3(object coord)
        {
            Point3<double> coord1 = Module1.ToPoint3(coord);
            AddCurveCore(new CurveCircle3(coord1));
            GC.KeepAlive(this);
        }
        
        [ComVisible(false)]
        public void AddCurveCircle3(Point3<double> coord)
        {
            AddCurveCore(new CurveCircle3(coord));
        }
        
        public void AddCurveEllipse(object coord, object center, double axis,
            double axisRot)
        {
            // center is converted before coord, the reverse of the parameter order, which decides
            // which argument's conversion runs first.
            Point<double> center1 = Module1.ToPoint(center);
            Point<double> coord1 = Module1.ToPoint(coord);
            AddCurveCore(new CurveEllipse(coord1, center1, axis, axisRot));
            GC.KeepAlive(this);
        }
        
        [ComVisible(false)]
        public void AddCurveEllipse(Point<double> coord, Point<double> center,
            double axis, double axisRot)
        {
            AddCurveCore(new CurveEllipse(coord, center, axis, axisRot));
        }
        
        public void AddCurveEllipse3(object coord, object center, double axis,
            double axisRot)
        {
            Point3<double> center1 = Module1.ToPoint3(center);
            Point3<double> coord1 = Module1.ToPoint3(coord);
            AddCurveCore(new CurveEllipse3(coord1, center1, axis, axisRot));
            GC.KeepAlive(this);
        }
        
        [ComVisible(false)]
        public void AddCurveEllipse3(Point3<double> coord, Point3<double> center,
            double axis, double axisRot)
        {
            AddCurveCore(new CurveEllipse3(coord, center, axis, axisRot));
        }
        
        /// <summary>
        /// The three array arguments are converted left to right (coords, weights, knots) before
        /// CurveSpline is built; order is passed through unchanged.
        /// </summary>
        public void AddCurveSpline(int order, object coords, object weights, object knots)
        {
            AddCurveCore(new CurveSpline(order, Module1.ToPointArray(coords), Module1.ToDoubleArray(weights),
                Module1.ToDoubleArray(knots)));
            GC.KeepAlive(this);
        }
        
        [ComVisible(false)]
        public void AddCurveSpline(int order, Point<double>[] coords, double[] weights,
            double[] knots)
        {
            AddCurveCore(new CurveSpline(order, coords, weights, knots));
        }
        
        public void AddCurveSpline3(int order, object coords, object weights,
            object knots)
        {
            AddCurveCore(new CurveSpline3(order, Module1.ToPoint3Array(coords),
                Module1.ToDoubleArray(weights), Module1.ToDoubleArray(knots)));
            GC.KeepAlive(this);
        }
        
        [ComVisible(false)]
        public void AddCurveSpline3(int order, Point3<double>[] coords,
            double[] weights, double[] knots)
        {
            AddCurveCore(new CurveSpline3(order, coords, weights, knots));
        }
        
        public void anl()
        {
        }
        
        /// <summary>
        /// Only an explicit dispose releases _builder; with false nothing is done here. The release
        /// sits in a finally block because on .NET Framework a thread abort does not interrupt a
        /// running finally block, so the release runs to completion.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool explicitDisposing)
        {
            if (explicitDisposing)
            {
                try {}
                finally
                {
                    _builder.Dispose();
                }
            }
        }

        /// <summary>
        /// Suppresses finalization after disposing, so the runtime does not call a finalizer for
        /// this instance afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
