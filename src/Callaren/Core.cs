/*
 * Links the host-facing wrappers to the host. Most wrappers keep the Callback plus a Handle that
 * owns their opaque host handle, and forward operations to the Callback with that handle's Data.
 * Value sets cross as contexts that live for one host call only, made through ContextScope or a
 * local pair of LockSync and HandleContext. Property sets cross as their JSON, and a null set as
 * null. A 0 handle coming back from the host becomes null instead of a wrapper. Sequence and
 * Expression keep HandleContexts in fields, so the sets bound through them stay reachable after
 * the constructor returns.
 */
using System;
using System.Collections.Generic;
using Handles;
using Wrappers;

namespace Callaren
{
    /// <summary>
    /// Hands value sets to the host for one call: each gets a context (ValueSet.CreateContext)
    /// that is released when the call is over.
    /// </summary>
    internal sealed class ContextScope : IDisposable
    {
        /// <summary>
        /// Filled in pairs, a lock and then a context for each added value set, and disposed in
        /// that same order once the host call is over.
        /// </summary>
        private readonly List<IDisposable> _parts = new List<IDisposable>();

        /// <summary>
        /// Returns the context value to hand to the host for one value set; a null set gives 0 and
        /// registers nothing.
        /// </summary>
        internal long Add(ValueSet values)
        {
            if (values == null)
            {
                return 0;
            }
            // A LockSync made with null holds no monitor until TryEnter takes one, and a new
            // HandleContext has no GCHandle yet. Both are registered before CreateContext runs, so
            // the caller's using block disposes them even if that call throws.
            LockSync valuesLock = new LockSync(null);
            HandleContext context = new HandleContext();
            this._parts.Add(valuesLock);
            this._parts.Add(context);
            return values.CreateContext(valuesLock, context);
        }

        public void Dispose()
        {
            // A LockSync exits only a monitor it entered, and a HandleContext frees its GCHandle
            // only while it owns it, so unused parts and contexts whose handle was borrowed need
            // no special case.
            foreach (IDisposable part in this._parts)
            {
                part.Dispose();
            }
        }
    }

    public partial class Table
    {
        /// <summary>
        /// From here on the host handle is owned by _table; once that Handle is disposed its Data
        /// reads 0, which the calls below would then pass to the host.
        /// </summary>
        internal Table(Callback callback, long handle)
        {
            this._callback = callback;
            this._table = new Handle(callback, handle);
        }

        private int GetOpts()
        {
            return this._callback.GetTableOpts(this._table.Data);
        }

        private long ControlGetVersion(string scope, long missing)
        {
            return this._callback.GetVersion(this._table.Data, scope, missing);
        }

        internal long DeleteCore(string index, ValueSet keys)
        {
            // The scope encloses the host call, so the keys' context is valid while the host reads
            // it and is released as soon as Delete returns; the host's count is returned
            // unchanged.
            using (ContextScope contexts = new ContextScope())
            {
                return this._callback.Delete(this._table.Data, index, contexts.Add(keys));
            }
        }

        internal long DeleteBatchCore(string index, Sequence sequence)
        {
            // A sequence crosses as its own handle, not as a context, and a null sequence as 0;
            // nothing is created for the call, so no scope is needed.
            return this._callback.DeleteBatch(this._table.Data, index, sequence == null ? 0 : sequence.GetHandle());
        }

        internal void DesignCore(Schema schema, PropertySet properties)
        {
            this._callback.DesignTable(this._table.Data, schema, properties?.ToJson());
        }

        internal long InsertCore(ValueSet values)
        {
            using (ContextScope contexts = new ContextScope())
            {
                return this._callback.Insert(this._table.Data, contexts.Add(values));
            }
        }

        internal long InsertBatchCore(Sequence sequence)
        {
            return this._callback.InsertBatch(this._table.Data, sequence == null ? 0 : sequence.GetHandle());
        }

        internal long InsertCaptureKeysCore(ValueSet values, string index, ValueSet keys)
        {
            using (ContextScope contexts = new ContextScope())
            {
                // C# evaluates arguments left to right, so the values' lock and context are
                // registered before the keys'. Both come from one scope and stay valid until
                // InsertCaptureKeys returns.
                return this._callback.InsertCaptureKeys(this._table.Data, contexts.Add(values), index, contexts.Add(keys));
            }
        }

        internal Sequence SearchCore(string index, ValueSet keys, string[] fields)
        {
            using (ContextScope contexts = new ContextScope())
            {
                // Sequence.Create runs inside the scope but binds value sets and contexts of its
                // own, so the sequence does not rely on the keys' context after the scope closes;
                // a 0 handle gives null.
                return Sequence.Create(this._callback, this._callback.Search(this._table.Data, index, contexts.Add(keys), fields));
            }
        }

        internal Sequence SearchAllCore(string[] fields)
        {
            // A null index with a 0 keys context is the whole-table form of the same host Search
            // call; a null fields array is passed on as null.
            return Sequence.Create(this._callback, this._callback.Search(this._table.Data, null, 0, fields));
        }

        internal Sequence SearchBatchCore(string index, ValueSet keys, string[] fields, ValueSet opts)
        {
            using (ContextScope contexts = new ContextScope())
            {
                // The options set is a value set too and crosses as a further context from the
                // same scope; null gives 0.
                return Sequence.Create(this._callback, this._callback.SearchBatch(this._table.Data, index, contexts.Add(keys), fields, contexts.Add(opts)));
            }
        }

        internal long UpdateCore(string index, ValueSet keys, ValueSet values)
        {
            using (ContextScope contexts = new ContextScope())
            {
                return this._callback.Update(this._table.Data, index, contexts.Add(keys), contexts.Add(values));
            }
        }

        internal long UpdateBatchCore(string index, Sequence sequence)
        {
            return this._callback.UpdateBatch(this._table.Data, index, sequence == null ? 0 : sequence.GetHandle());
        }
    }

    public partial class Expression
    {
        /// <summary>
        /// _source and _target start without a GCHandle and are reused by every EvaluateCore call.
        /// The source set is kept as a CreateCopy(false), or as a new ValueSet when none is given.
        /// The target template is built from the field context that the host returned alongside the
        /// expression handle.
        /// </summary>
        internal Expression(Callback callback, long handle, string text, ValueSet source, long target)
        {
            this._callback = callback;
            this._expression = new Handle(callback, handle);
            this._source = new HandleContext();
            this._target = new HandleContext();
            this._text = text;
            this._valuesSource = source == null ? new ValueSet(callback) : source.CreateCopy(false);
            this._valuesTarget = Module1.CreateValueSetTypes(callback, target);
        }

        internal ValueSet EvaluateCore(ValueSet source)
        {
            // Each evaluation fills a fresh copy of the target template, so a result returned
            // earlier is not the set this call hands to the host.
            ValueSet target = this._valuesTarget.CreateCopy(false);
            // Only the locks belong to this call and are disposed before the target is returned;
            // the contexts are the expression's fields and remain for the next evaluation. A null
            // source is sent as 0.
            using (LockSync sourceLock = new LockSync(null))
            using (LockSync targetLock = new LockSync(null))
            {
                long sourceData = source == null ? 0 : source.CreateContext(sourceLock, this._source);
                this._callback.EvaluateExpression(this._expression.Data, sourceData, target.CreateContext(targetLock, this._target));
            }
            return target;
        }
    }

    public partial class ExpressionParser
    {
        internal Expression CreateExpressionCore(string text, ValueSet source)
        {
            using (ContextScope contexts = new ContextScope())
            {
                long target;
                // The host returns the expression handle and, through target, a context with the
                // result fields; a 0 handle gives null. The Expression receives the source set
                // itself, not its context, which the scope releases on return.
                long handle = this._callback.CreateExpression(this._parser.Data, text, contexts.Add(source), out target);
                return handle == 0 ? null : new Expression(this._callback, handle, text, source, target);
            }
        }
    }

    public partial class Command
    {
        internal Command(Callback callback, long handle)
        {
            this._callback = callback;
            this._command = new Handle(callback, handle);
        }

        internal Table RunCore(ValueSet values)
        {
            using (ContextScope contexts = new ContextScope())
            {
                long table = this._callback.RunCommand(this._command.Data, contexts.Add(values));
                // A 0 table handle from the host gives null; otherwise the new Table owns the
                // handle.
                return table == 0 ? null : new Table(this._callback, table);
            }
        }
    }

    public partial class Database
    {
        internal Database(Callback callback, long handle)
        {
            this._callback = callback;
            this._database = new Handle(callback, handle);
        }

        private int GetOpts()
        {
            return this._callback.GetDatabaseOpts(this._database.Data);
        }

        private bool ControlCheck(string action)
        {
            return this._callback.ControlCheck(this._database.Data, action);
        }

        private void ControlBlank(string action)
        {
            this._callback.ControlBlank(this._database.Data, action);
        }

        private void ControlSave(string action, string path)
        {
            this._callback.ControlSave(this._database.Data, action, path);
        }

        private string GetPropertyDatabase(string name)
        {
            return this._callback.GetPropertyDatabase(this._database.Data, name);
        }

        private void Export(string name, string technology, string json)
        {
            this._callback.Export(this._database.Data, name, technology, json);
        }

        internal void DesignCore(string name, Schema schema, PropertySet properties)
        {
            this._callback.DesignComponent(this._database.Data, name, schema, properties?.ToJson());
        }

        internal Database GetChildCore(string name, bool connect, bool forceDiscover)
        {
            // connect and forceDiscover go to the host unchanged; a 0 answer gives null rather
            // than a Database.
            long database = this._callback.GetChild(this._database.Data, name, connect, forceDiscover);
            return database == 0 ? null : new Database(this._callback, database);
        }

        internal PropertySet GetPropertiesCore(string name, PropertySet properties)
        {
            PropertySet result = new PropertySet(this._callback);
            // The request is sent as JSON (null when no set is given), and the host's JSON answer
            // is parsed into a new PropertySet, which is what the caller gets.
            result.SetPropertiesParse(this._callback.GetProperties(this._database.Data, name, properties?.ToJson()), true);
            return result;
        }

        internal void SetPropertiesCore(string name, PropertySet properties)
        {
            this._callback.SetProperties(this._database.Data, name, properties?.ToJson());
        }

        internal string InsertCore(string name, string type, Schema schema, PropertySet properties)
        {
            return this._callback.InsertComponent(this._database.Data, name, type, schema, properties?.ToJson());
        }

        internal Table RunCore(string text, ValueSet values)
        {
            using (ContextScope contexts = new ContextScope())
            {
                long table = this._callback.Run(this._database.Data, text, contexts.Add(values));
                return table == 0 ? null : new Table(this._callback, table);
            }
        }

        internal Command RunCompileCore(string text, ValueSet values)
        {
            using (ContextScope contexts = new ContextScope())
            {
                // The Command returned keeps only its host handle; each later Command.RunCore
                // passes a fresh context for the values it is given.
                long command = this._callback.RunCompile(this._database.Data, text, contexts.Add(values));
                return command == 0 ? null : new Command(this._callback, command);
            }
        }
    }

    public partial class Application
    {
        internal Database CreateDatabaseCore(string technology, string connection, bool forceDiscover)
        {
            long database = this._callback.CreateDatabase(technology, connection, forceDiscover);
            return database == 0 ? null : new Database(this._callback, database);
        }
    }

    public partial class GeomBuilder
    {
        internal GeomBuilder(Callback callback)
        {
            this._callback = callback;
            // HandleGeomBuilder asks the host for a new builder in its constructor, so each
            // GeomBuilder owns a host builder of its own.
            this._builder = new HandleGeomBuilder(callback);
        }

        internal void StartGeomCore(int type, bool z)
        {
            this._callback.StartGeom(this._builder.Data, type, z);
        }

        internal void AddCoordCore(Point<double> coord)
        {
            this._callback.AddCoord(this._builder.Data, coord);
        }

        internal void AddCoord3Core(Point3<double> coord)
        {
            this._callback.AddCoord3(this._builder.Data, coord);
        }

        internal void AddCurveCore(Curve curve)
        {
            this._callback.AddCurve(this._builder.Data, curve);
        }
    }

    public partial class Sequence
    {
        /// <summary>
        /// Takes a host sequence: its fields come from the host, and the host writes its records
        /// into the value sets bound here.
        /// </summary>
        internal Sequence(Callback callback, long handle)
        {
            this._callback = callback;
            this._sequence = new Handle(callback, handle);
            // The primary and secondary field lists arrive as two host contexts, and each becomes
            // a value set template; the copies made from them are the sets the host writes records
            // into.
            this._fields = Module1.CreateValueSetTypes(callback, callback.GetSequenceFields(handle, false));
            this._fieldsSec = Module1.CreateValueSetTypes(callback, callback.GetSequenceFields(handle, true));
            this._values = this._fields.CreateCopy(false);
            this._valuesSec = this._fieldsSec.CreateCopy(false);
            // Unlike the locks below, these contexts are fields, so the bindings made through them
            // outlive the constructor.
            this._context = new HandleContext();
            this._contextSec = new HandleContext();
            using (LockSync valuesLock = new LockSync(null))
            using (LockSync valuesSecLock = new LockSync(null))
            {
                callback.BindSequence(handle, this._values.CreateContext(valuesLock, this._context), this._valuesSec.CreateContext(valuesSecLock, this._contextSec));
            }
        }

        internal static Sequence Create(Callback callback, long handle)
        {
            // The single check for every host sequence handle: 0 gives null, because the
            // constructor would otherwise ask the host for the fields of handle 0.
            return handle == 0 ? null : new Sequence(callback, handle);
        }

        internal Sequence RecomposeCore(string[] fields, string[] fieldsSec)
        {
            // The host builds a new sequence from the chosen primary and secondary field names;
            // its handle goes through Create, so 0 gives null.
            return Create(this._callback, this._callback.Recompose(this._sequence.Data, fields, fieldsSec));
        }
    }

    internal partial class ValueSetLocked
    {
        internal ValueSetLocked(Callback callback)
            : base(callback)
        {
            this._context = new HandleContext();
        }
    }
}
