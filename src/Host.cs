using System;
using System.Runtime.InteropServices;
using System.Threading;
using Callaren;

namespace Wrappers
{
	/// <summary>
	/// The host's side of the plug-in: one member per host operation that the library calls. The
	/// host hands its implementation in as a GCHandle in a long (the callback context). Host
	/// objects are opaque long handles; value sets cross as contexts (see ValueSet.CreateContext,
	/// Module1.AddContextValues), property sets as JSON text, schemas as the managed object.
	/// </summary>
	public abstract class Callback
	{
		internal static Callback Create(long callbackCtx)
		{
			return (Callback)Module1.GetHandleTarget(callbackCtx);
		}

		// Handles and the engine
		public abstract void ReleaseHandle(long handle);
		public abstract void Shutdown();
		public abstract string ResolveAlias(string name);
		public abstract string GetTechnologyForFile(string file, bool mayOpen);

		// Values of a host context: names, type ids (Module1.InitTypeMap) and raw data
		public abstract int GetValueCount(long context);
		public abstract string GetValueName(long context, int index);
		public abstract int GetValueType(long context, int index);
		public abstract IntPtr GetValueData(long context, int index, out int size);
		public abstract void SetValueData(long context, int index, int type, IntPtr data, int size);

		// Application and Database; values and keys are ValueSet contexts
		public abstract long CreateDatabase(string technology, string connection, bool forceDiscover);
		public abstract int GetDatabaseOpts(long database);
		public abstract bool ControlCheck(long database, string action);
		public abstract void ControlBlank(long database, string action);
		public abstract void ControlSave(long database, string action, string path);
		public abstract string GetPropertyDatabase(long database, string name);
		public abstract void Export(long database, string name, string technology, string properties);
		public abstract void DesignComponent(long database, string name, Schema schema, string properties);
		public abstract long GetChild(long database, string name, bool connect, bool forceDiscover);
		public abstract string GetProperties(long database, string name, string properties);
		public abstract void SetProperties(long database, string name, string properties);
		public abstract string InsertComponent(long database, string name, string type, Schema schema, string properties);
		public abstract long Run(long database, string text, long values);
		public abstract long RunCompile(long database, string text, long values);
		public abstract long RunCommand(long command, long values);

		// Table; a null index searches all records
		public abstract int GetTableOpts(long table);
		public abstract long GetVersion(long table, string scope, long missing);
		public abstract void DesignTable(long table, Schema schema, string properties);
		public abstract long Insert(long table, long values);
		public abstract long InsertBatch(long table, long sequence);
		public abstract long InsertCaptureKeys(long table, long values, string index, long keys);
		public abstract long Search(long table, string index, long keys, string[] fields);
		public abstract long SearchBatch(long table, string index, long keys, string[] fields, long options);
		public abstract long Update(long table, string index, long keys, long values);
		public abstract long UpdateBatch(long table, string index, long sequence);
		public abstract long Delete(long table, string index, long keys);
		public abstract long DeleteBatch(long table, string index, long sequence);

		// Sequence: fields come back as a host context; the host writes each record into the bound
		// value sets
		public abstract long GetSequenceFields(long sequence, bool secondary);
		public abstract void BindSequence(long sequence, long values, long valuesSec);
		public abstract long Recompose(long sequence, string[] fields, string[] fieldsSec);

		// Expressions: the target's fields come back as a host context
		public abstract long CreateExpression(long parser, string text, long source, out long target);
		public abstract void EvaluateExpression(long expression, long source, long target);

		// Geom builder
		public abstract long CreateGeomBuilder();
		public abstract void StartGeom(long builder, int type, bool z);
		public abstract void AddCoord(long builder, Point<double> coord);
		public abstract void AddCoord3(long builder, Point3<double> coord);
		public abstract void AddCurve(long builder, Curve curve);
	}
}

namespace Handles
{
	/// <summary>
	/// Owns a host handle and gives it back to the host on Dispose.
	/// </summary>
	internal class Handle : IDisposable
	{
		private Wrappers.Callback _callback;

		private long _data;

		internal Handle(Wrappers.Callback callback, long data)
		{
			_callback = callback;
			_data = data;
		}

		public long Data => _data;

		public void Dispose()
		{
			if (_data != 0) _callback.ReleaseHandle(_data);
			_data = 0;
		}
	}

	internal class HandleGeomBuilder : Handle
	{
		internal HandleGeomBuilder(Wrappers.Callback callback)
			: base(callback, callback.CreateGeomBuilder())
		{
		}
	}

	/// <summary>
	/// A GCHandle in a long that the host reads a ValueSet through (HandleUtil.SetTarget). A context
	/// that borrows another's handle keeps it: the lender no longer frees it.
	/// </summary>
	internal class HandleContext : IDisposable
	{
		private long _data;

		private bool _owned;

		public long Data => _data;

		public void AssignNew()
		{
			Dispose();
			_data = GCHandle.ToIntPtr(GCHandle.Alloc(null)).ToInt64();
			_owned = true;
		}

		public void AssignBorrow(HandleContext context)
		{
			Dispose();
			_data = context._data;
			_owned = context._owned;
			context._owned = false;
		}

		public void Dispose()
		{
			if (_owned) Module1.FreeHandle(_data);
			_data = 0;
			_owned = false;
		}
	}

	internal static class HandleUtil
	{
		internal static void SetTarget(ValueSet values, long contextData)
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(contextData));
			target.Target = values;
		}
	}

	/// <summary>
	/// Holds a monitor while alive: the one given to the constructor, or the one TryEnter took.
	/// </summary>
	internal class LockSync : IDisposable
	{
		private object _sync;

		private bool _entered;

		internal LockSync(object sync)
		{
			if (sync != null) Monitor.Enter(_sync = sync, ref _entered);
		}

		public bool Entered => _entered;

		public void TryEnter(object sync)
		{
			if (_entered) return;
			Monitor.TryEnter(_sync = sync, ref _entered);
		}

		public void Dispose()
		{
			if (_entered) Monitor.Exit(_sync);
			_entered = false;
		}
	}
}
