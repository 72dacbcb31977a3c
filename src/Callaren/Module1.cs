/*
 * Wraps native handles for tables, expressions, parsers, commands and databases behind a
 * COM-friendly API, and exposes an Application factory through Context and Root. Most public
 * operations come in pairs. One overload takes object arguments and narrows them with `as`, so a
 * wrong or omitted type reaches the worker as null. The other overload is strongly typed and
 * hidden from COM with ComVisible(false). Both forward to the same *Core worker. Every object
 * carries the same Callback, which it hands on to the ValueSet, PropertySet and builder objects it
 * creates. Capability flags come either from a bitmask returned by GetOpts or from named
 * ControlCheck actions, and Dispose releases the handles.
 */
using Wrappers;
using Handles;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Callaren
{
    public partial class Table : IDisposable
    {
        /// <summary>
        /// Callback this table passes to every ValueSet it builds for search options, so option
        /// sets talk to the same host as the table.
        /// </summary>
        private Callback _callback;

        /// <summary>
        /// Native table handle; GetHandle exposes its Data value and Dispose releases it.
        /// </summary>
        private readonly Handle _table;

        /// <summary>
        /// Bit flags tested against the mask from GetOpts. Each one is a distinct power of two, so
        /// any mix of them can be set at once.
        /// </summary>
        private const int OptsTableDelete = 1;

        private const int OptsTableInsert = 2;

        private const int OptsTableUpdate = 4;

        private const int OptsTableDesign = 8;

        private const int OptsTableRename = 16;

        /// <summary>
        /// Prefix that GetVersionField joins to a field name with a dot.
        /// </summary>
        private const string ActionValueVersionPrefixField = "VersionField";

        /// <summary>
        /// Version scope passed by CanGetVersions to ControlGetVersion.
        /// </summary>
        private const string VersionTable = "VersionTable";

        /// <summary>
        /// Another version scope name. GetVersionScope passes any scope string through unchanged,
        /// so a name like this one can be handed to it.
        /// </summary>
        private const string VersionTableFields = "VersionTableFields";

        private const string VersionTableRecords = "VersionTableRecords";

        private const string VersionTableStore = "VersionTableStore";

        /// <summary>
        /// Option keys written into the ValueSet that the GetSearchOpts helpers build and pass to
        /// SearchBatchCore.
        /// </summary>
        private const string NameValueSearchContained = "searchcontained";

        private const string NameValueSearchGridSizeX = "searchgridsizex";

        private const string NameValueSearchGridSizeY = "searchgridsizey";

        private const string NameValueSearchGridTrueGeoms = "searchgridtruegeoms";

        private const string NameValueSearchReverse = "searchreverse";

        /// <summary>
        /// Returns the raw Data value of the table handle for internal callers.
        /// </summary>
        internal long GetHandle()
        {
            return this._table.Data;
        }

        /// <summary>
        /// Tests bit 1 of the mask. Each Can* getter calls GetOpts again, so the answer reflects
        /// the mask at the time of the read. The U1 attribute marshals the bool as a single byte.
        /// </summary>
        public bool CanDelete
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.GetOpts() & OptsTableDelete) != 0;
            }
        }

        public bool CanDesign
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // For example, an opts value of 10 has bits 1 and 3 set, so CanInsert and
                // CanDesign are true and all the others are false.
                return (this.GetOpts() & OptsTableDesign) != 0;
            }
        }

        /// <summary>
        /// Unlike GetVersionField and GetVersionScope, which pass 0, this passes -1 as the second
        /// argument to ControlGetVersion. Any result of zero or more reads as true, so only a
        /// negative result makes this false.
        /// </summary>
        public bool CanGetVersions
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlGetVersion(VersionTable, -1) >= 0;
            }
        }

        public bool CanInsert
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.GetOpts() & OptsTableInsert) != 0;
            }
        }

        public bool CanRename
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.GetOpts() & OptsTableRename) != 0;
            }
        }

        public bool CanUpdate
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.GetOpts() & OptsTableUpdate) != 0;
            }
        }

        /// <summary>
        /// Keys are narrowed with `as`, so anything that is not a ValueSet reaches DeleteCore as
        /// null.
        /// </summary>
        public long Delete(string index, object keys)
        {
            return this.DeleteCore(index, keys as ValueSet);
        }

        /// <summary>
        /// Typed overload, hidden from COM, which passes keys through unchanged.
        /// </summary>
        [ComVisible(false)]
        public long Delete(string index, ValueSet keys)
        {
            return this.DeleteCore(index, keys);
        }

        /// <summary>
        /// The sequence is narrowed with `as`, so a non-Sequence argument reaches DeleteBatchCore
        /// as null.
        /// </summary>
        public long DeleteBatch(string index, object sequence)
        {
            return this.DeleteBatchCore(index, sequence as Sequence);
        }

        [ComVisible(false)]
        public long DeleteBatch(string index, Sequence sequence)
        {
            return this.DeleteBatchCore(index, sequence);
        }

        /// <summary>
        /// When properties is omitted, the value C# or COM supplies is not a PropertySet, so
        /// DesignCore gets null, the same as with the one-argument overload.
        /// </summary>
        public void Design(object schema, [Optional] object properties)
        {
            this.DesignCore(schema as Schema, properties as PropertySet);
        }

        [ComVisible(false)]
        public void Design(Schema schema, PropertySet properties)
        {
            this.DesignCore(schema, properties);
        }

        [ComVisible(false)]
        public void Design(Schema schema)
        {
            this.DesignCore(schema, null);
        }

        /// <summary>
        /// Builds the scope name from the prefix, a dot and the field. For example, field "Name"
        /// gives "VersionField.Name", which is passed with a second argument of 0.
        /// </summary>
        public long GetVersionField(string field)
        {
            return this.ControlGetVersion(string.Concat(ActionValueVersionPrefixField, ".", field), 0);
        }

        /// <summary>
        /// Passes the scope string unchanged to ControlGetVersion with a second argument of 0.
        /// </summary>
        public long GetVersionScope(string scope)
        {
            return this.ControlGetVersion(scope, 0);
        }

        /// <summary>
        /// Values are narrowed with `as`, so a non-ValueSet argument reaches InsertCore as null.
        /// </summary>
        public long Insert(object values)
        {
            return this.InsertCore(values as ValueSet);
        }

        [ComVisible(false)]
        public long Insert(ValueSet values)
        {
            return this.InsertCore(values);
        }

        public long InsertBatch(object sequence)
        {
            return this.InsertBatchCore(sequence as Sequence);
        }

        [ComVisible(false)]
        public long InsertBatch(Sequence sequence)
        {
            return this.InsertBatchCore(sequence);
        }

        /// <summary>
        /// Values and keys are narrowed to ValueSet separately. Either one becomes null on its own
        /// if it has another type, while index is passed as is.
        /// </summary>
        public long InsertCaptureKeys(object values, string index, object keys)
        {
            return this.InsertCaptureKeysCore(values as ValueSet, index, keys as ValueSet);
        }

        [ComVisible(false)]
        public long InsertCaptureKeys(ValueSet values, string index, ValueSet keys)
        {
            return this.InsertCaptureKeysCore(values, index, keys);
        }

        /// <summary>
        /// Fields are converted by Module1.ToStringArray before the search. GC.KeepAlive keeps this
        /// Table reachable until SearchCore has returned, so it cannot be collected while the call
        /// still uses it.
        /// </summary>
        public Sequence Search(string index, object keys, object fields)
        {
            Sequence sequence = this.SearchCore(index, keys as ValueSet, Module1.ToStringArray(fields));
            GC.KeepAlive(this);
            return sequence;
        }

        /// <summary>
        /// Typed overload: fields are passed as the caller's array, with no conversion and no
        /// KeepAlive.
        /// </summary>
        [ComVisible(false)]
        public Sequence Search(string index, ValueSet keys, string[] fields)
        {
            return this.SearchCore(index, keys, fields);
        }

        public Sequence SearchAll(object fields)
        {
            // Same conversion and KeepAlive as Search, but with no index or keys, so the search
            // covers the whole table.
            Sequence sequence = this.SearchAllCore(Module1.ToStringArray(fields));
            GC.KeepAlive(this);
            return sequence;
        }

        [ComVisible(false)]
        public Sequence SearchAll(string[] fields)
        {
            return this.SearchAllCore(fields);
        }

        /// <summary>
        /// Ascending order needs no options, so null is returned. Descending order returns a new
        /// set with searchreverse set to true.
        /// </summary>
        private ValueSet GetSearchOptsBTree([MarshalAs(UnmanagedType.U1)] bool ascending)
        {
            ValueSet valueSet;
            if (ascending)
            {
                valueSet = null;
            }
            else
            {
                valueSet = new ValueSet(this._callback);
                valueSet.AddValue(NameValueSearchReverse, true);
            }
            return valueSet;
        }

        /// <summary>
        /// Touching matches need no options, so null is returned. Otherwise a set with
        /// searchcontained set to true asks for contained matches only.
        /// </summary>
        private ValueSet GetSearchOptsRTree([MarshalAs(UnmanagedType.U1)] bool touching)
        {
            ValueSet valueSet;
            if (touching)
            {
                valueSet = null;
            }
            else
            {
                valueSet = new ValueSet(this._callback);
                valueSet.AddValue(NameValueSearchContained, true);
            }
            return valueSet;
        }

        /// <summary>
        /// Grid options are sent only when both cell counts are positive; a cy of zero takes cx. If
        /// either is still zero or negative, null is returned, so touching and allowReduce are also
        /// ignored.
        /// </summary>
        private ValueSet GetSearchOptsRTreeThin([MarshalAs(UnmanagedType.U1)] bool touching, int cx, int cy, [MarshalAs(UnmanagedType.U1)] bool allowReduce)
        {
            ValueSet valueSet;
            // For example, cx 8 with cy 0 gives an 8 by 8 grid, while cx 0 with cy 5 gives null
            // because cx is not positive.
            if (cy == 0) cy = cx;
            if (cx <= 0 || cy <= 0)
            {
                valueSet = null;
            }
            else
            {
                valueSet = new ValueSet(this._callback);
                // The contained flag follows the same rule as GetSearchOptsRTree: it is added only
                // when touching is false.
                if (!touching)
                {
                    valueSet.AddValue(NameValueSearchContained, true);
                }
                // Both grid sizes are written, even when cy was copied from cx.
                valueSet.AddValue(NameValueSearchGridSizeX, cx);
                valueSet.AddValue(NameValueSearchGridSizeY, cy);
                // searchgridtruegeoms is added only when the caller does not allow reduction.
                if (!allowReduce)
                {
                    valueSet.AddValue(NameValueSearchGridTrueGeoms, true);
                }
            }
            return valueSet;
        }

        /// <summary>
        /// Plain batch search with null options, so no search option keys are sent.
        /// </summary>
        public Sequence SearchBatch(string index, object keys, object fields)
        {
            Sequence sequence = this.SearchBatchCore(index, keys as ValueSet, Module1.ToStringArray(fields), null);
            GC.KeepAlive(this);
            return sequence;
        }

        [ComVisible(false)]
        public Sequence SearchBatch(string index, ValueSet keys, string[] fields)
        {
            return this.SearchBatchCore(index, keys, fields, null);
        }

        /// <summary>
        /// Same path as SearchBatch, but the options come from GetSearchOptsBTree: null for
        /// ascending, reverse for descending.
        /// </summary>
        public Sequence SearchBatchBTree(string index, object keys, object fields, [MarshalAs(UnmanagedType.U1)] bool ascending)
        {
            Sequence sequence = this.SearchBatchCore(index, keys as ValueSet, Module1.ToStringArray(fields), this.GetSearchOptsBTree(ascending));
            GC.KeepAlive(this);
            return sequence;
        }

        [ComVisible(false)]
        public Sequence SearchBatchBTree(string index, ValueSet keys, string[] fields, [MarshalAs(UnmanagedType.U1)] bool ascending)
        {
            return this.SearchBatchCore(index, keys, fields, this.GetSearchOptsBTree(ascending));
        }

        /// <summary>
        /// Same path as SearchBatch, with options from GetSearchOptsRTree: null for touching,
        /// contained otherwise.
        /// </summary>
        public Sequence SearchBatchRTree(string index, object keys, object fields, [MarshalAs(UnmanagedType.U1)] bool touching)
        {
            Sequence sequence = this.SearchBatchCore(index, keys as ValueSet, Module1.ToStringArray(fields), this.GetSearchOptsRTree(touching));
            GC.KeepAlive(this);
            return sequence;
        }

        [ComVisible(false)]
        public Sequence SearchBatchRTree(string index, ValueSet keys, string[] fields, [MarshalAs(UnmanagedType.U1)] bool touching)
        {
            return this.SearchBatchCore(index, keys, fields, this.GetSearchOptsRTree(touching));
        }

        /// <summary>
        /// Same path as SearchBatch, with grid options from GetSearchOptsRTreeThin. When a cell
        /// count ends up non-positive, the options are null and this behaves like SearchBatch.
        /// </summary>
        public Sequence SearchBatchRTreeThin(string index, object keys, object fields, [MarshalAs(UnmanagedType.U1)] bool touching, int cx, int cy, [MarshalAs(UnmanagedType.U1)] bool allowReduce)
        {
            Sequence sequence = this.SearchBatchCore(index, keys as ValueSet, Module1.ToStringArray(fields), this.GetSearchOptsRTreeThin(touching, cx, cy, allowReduce));
            GC.KeepAlive(this);
            return sequence;
        }

        [ComVisible(false)]
        public Sequence SearchBatchRTreeThin(string index, ValueSet keys, string[] fields, [MarshalAs(UnmanagedType.U1)] bool touching, int cx, int cy, [MarshalAs(UnmanagedType.U1)] bool allowReduce)
        {
            return this.SearchBatchCore(index, keys, fields, this.GetSearchOptsRTreeThin(touching, cx, cy, allowReduce));
        }

        /// <summary>
        /// Keys and values are each narrowed to ValueSet. Either becomes null on its own if it has
        /// another type.
        /// </summary>
        public long Update(string index, object keys, object values)
        {
            return this.UpdateCore(index, keys as ValueSet, values as ValueSet);
        }

        [ComVisible(false)]
        public long Update(string index, ValueSet keys, ValueSet values)
        {
            return this.UpdateCore(index, keys, values);
        }

        /// <summary>
        /// The sequence is narrowed with `as`, so a non-Sequence argument reaches UpdateBatchCore
        /// as null.
        /// </summary>
        public long UpdateBatch(string index, object sequence)
        {
            return this.UpdateBatchCore(index, sequence as Sequence);
        }

        [ComVisible(false)]
        public long UpdateBatch(string index, Sequence sequence)
        {
            return this.UpdateBatchCore(index, sequence);
        }

        public void Release()
        {
        }

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets corrupted-state exceptions raised by native
        /// code be seen inside this method. The handle is released only on the disposing path; a
        /// call with false does nothing here.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this._table.Dispose();
            }
        }

        /// <summary>
        /// Releases the handle through the disposing path, then tells the GC not to finalize this
        /// object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class Expression : IDisposable
    {
        /// <summary>
        /// Callback shared with the value sets this expression works with.
        /// </summary>
        private Callback _callback;

        /// <summary>
        /// Native expression handle, disposed last in Dispose.
        /// </summary>
        private readonly Handle _expression;

        /// <summary>
        /// Source and target contexts owned by this expression and disposed with it.
        /// </summary>
        private readonly HandleContext _source;

        private readonly HandleContext _target;

        /// <summary>
        /// Text of the expression, returned as is by the Text property.
        /// </summary>
        private string _text;

        /// <summary>
        /// Stored source and target value sets. GetSource and GetTarget return copies made with
        /// CreateCopy(false), not these fields.
        /// </summary>
        private ValueSet _valuesSource;

        private ValueSet _valuesTarget;

        public string Text
        {
            get
            {
                return this._text;
            }
        }

        /// <summary>
        /// When source is omitted or is not a ValueSet, it becomes null, the same as the
        /// parameterless overload.
        /// </summary>
        public ValueSet Evaluate([Optional] object source)
        {
            return this.EvaluateCore(source as ValueSet);
        }

        [ComVisible(false)]
        public ValueSet Evaluate(ValueSet source)
        {
            return this.EvaluateCore(source);
        }

        [ComVisible(false)]
        public ValueSet Evaluate()
        {
            return this.EvaluateCore(null);
        }

        public ValueSet GetSource()
        {
            return this._valuesSource.CreateCopy(false);
        }

        public ValueSet GetTarget()
        {
            return this._valuesTarget.CreateCopy(false);
        }

        public void Release()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // The nested try/finally blocks dispose target, then source, then the expression.
                // Each later disposal still runs if an earlier one throws.
                try
                {
                    this._target.Dispose();
                }
                finally
                {
                    try
                    {
                        this._source.Dispose();
                    }
                    finally
                    {
                        this._expression.Dispose();
                    }
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class ExpressionParser : IDisposable
    {
        /// <summary>
        /// Callback shared with the expressions this parser creates.
        /// </summary>
        private Callback _callback;

        private readonly Handle _parser;

        /// <summary>
        /// Source is narrowed with `as`, so when it is omitted or has the wrong type,
        /// CreateExpressionCore gets null, the same as the text-only overload.
        /// </summary>
        public Expression CreateExpression(string text, [Optional] object source)
        {
            return this.CreateExpressionCore(text, source as ValueSet);
        }

        [ComVisible(false)]
        public Expression CreateExpression(string text, ValueSet source)
        {
            return this.CreateExpressionCore(text, source);
        }

        [ComVisible(false)]
        public Expression CreateExpression(string text)
        {
            return this.CreateExpressionCore(text, null);
        }

        public void Release()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this._parser.Dispose();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class Command : IDisposable
    {
        /// <summary>
        /// Callback shared with the tables this command returns.
        /// </summary>
        private Callback _callback;

        private readonly Handle _command;

        /// <summary>
        /// Runs the command with optional parameter values and returns the result as a Table. An
        /// omitted or non-ValueSet argument becomes null.
        /// </summary>
        public Table Run([Optional] object values)
        {
            return this.RunCore(values as ValueSet);
        }

        [ComVisible(false)]
        public Table Run(ValueSet values)
        {
            return this.RunCore(values);
        }

        [ComVisible(false)]
        public Table Run()
        {
            return this.RunCore(null);
        }

        public void Release()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this._command.Dispose();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class Database : IDisposable
    {
        private Callback _callback;

        /// <summary>
        /// Native database handle, released in Dispose.
        /// </summary>
        private readonly Handle _database;

        private object _propertiesSync;

        private ValueSet _properties;

        private const int OptsDatabaseDelete = 1;

        private const int OptsDatabaseInsert = 2;

        private const int OptsDatabaseDesign = 4;

        private const int OptsDatabaseRename = 8;

        private const int OptsDatabaseRun = 16;

        /// <summary>
        /// Property key under which ExportFile stores the target path.
        /// </summary>
        private const string MetaSource = "Source";

        /// <summary>
        /// Property names read by the Connection, Technology and TechnologyResolved getters through
        /// GetPropertyDatabase.
        /// </summary>
        private const string NameValueConnection = "connection";

        private const string NameValueTechnology = "technology";

        private const string NameValueTechnologyResolved = "technologyresolved";

        /// <summary>
        /// Action names. The ActionCheck* names go to ControlCheck for the Can* and Is* getters,
        /// ActionMigrate and ActionRefresh go to ControlBlank, and ActionSave and ActionSaveCompact
        /// go to ControlSave.
        /// </summary>
        private const string ActionCheckMigrate = "ActionCheckMigrate";

        private const string ActionCheckMigrateNeeded = "ActionCheckMigrateNeeded";

        private const string ActionCheckReadOnly = "ActionCheckReadOnly";

        private const string ActionCheckRefresh = "ActionCheckRefresh";

        private const string ActionCheckSave = "ActionCheckSave";

        private const string ActionCheckSaveAsNeeded = "ActionCheckSaveAsNeeded";

        private const string ActionCheckSaveCompact = "ActionCheckSaveCompact";

        private const string ActionCheckSaveCompactNeeded = "ActionCheckSaveCompactNeeded";

        private const string ActionCheckSaveNeeded = "ActionCheckSaveNeeded";

        private const string ActionMigrate = "ActionMigrate";

        private const string ActionRefresh = "ActionRefresh";

        private const string ActionSave = "ActionSave";

        private const string ActionSaveCompact = "ActionSaveCompact";

        public bool CanDelete
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // The database mask uses different bits from the table mask: Delete = 1, Insert =
                // 2, Design = 4, Rename = 8, Run = 16.
                return (this.GetOpts() & OptsDatabaseDelete) != 0;
            }
        }

        public bool CanDesign
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.GetOpts() & OptsDatabaseDesign) != 0;
            }
        }

        public bool CanInsert
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.GetOpts() & OptsDatabaseInsert) != 0;
            }
        }

        /// <summary>
        /// Unlike the mask-based getters, this and the other Is* and Can* check properties ask
        /// ControlCheck by action name on every read.
        /// </summary>
        public bool CanMigrate
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckMigrate);
            }
        }

        public bool CanRefresh
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckRefresh);
            }
        }

        public bool CanRename
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return (this.GetOpts() & OptsDatabaseRename) != 0;
            }
        }

        public bool CanRun
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // For example, an opts value of 17 allows Run and Delete only.
                return (this.GetOpts() & OptsDatabaseRun) != 0;
            }
        }

        public bool CanSave
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckSave);
            }
        }

        public bool CanSaveCompact
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckSaveCompact);
            }
        }

        /// <summary>
        /// Read on each access through GetPropertyDatabase, with no caching in this property.
        /// </summary>
        public string Connection
        {
            get
            {
                return this.GetPropertyDatabase(NameValueConnection);
            }
        }

        public bool IsMigrateNeeded
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckMigrateNeeded);
            }
        }

        public bool IsReadOnly
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckReadOnly);
            }
        }

        public bool IsSaveAsNeeded
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckSaveAsNeeded);
            }
        }

        public bool IsSaveNeeded
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckSaveNeeded);
            }
        }

        public bool IsSaveCompactNeeded
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckSaveCompactNeeded);
            }
        }

        public string Technology
        {
            get
            {
                return this.GetPropertyDatabase(NameValueTechnology);
            }
        }

        public string TechnologyResolved
        {
            get
            {
                return this.GetPropertyDatabase(NameValueTechnologyResolved);
            }
        }

        /// <summary>
        /// Designs the named item. Schema and properties are narrowed with `as`, so an omitted
        /// properties argument reaches DesignCore as null.
        /// </summary>
        public void Design(string name, object schema, [Optional] object properties)
        {
            this.DesignCore(name, schema as Schema, properties as PropertySet);
        }

        [ComVisible(false)]
        public void Design(string name, Schema schema, PropertySet properties)
        {
            this.DesignCore(name, schema, properties);
        }

        [ComVisible(false)]
        public void Design(string name, Schema schema)
        {
            this.DesignCore(name, schema, null);
        }

        /// <summary>
        /// Builds a PropertySet holding the path under Source as a string and serializes it to
        /// JSON. It resolves the technology from the file path with mayOpen false, then calls
        /// Export with the name, technology and JSON. KeepAlive holds this Database until Export
        /// returns.
        /// </summary>
        public void ExportFile(string name, string path)
        {
            PropertySet propertySet = new PropertySet(this._callback);
            propertySet.SetPropertyCore(MetaSource, path, PropertySet.TagString);
            string json = propertySet.ToJson();
            string technology = this._callback.GetTechnologyForFile(path, false);
            this.Export(name, technology, json);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Missing connect or forceDiscover arguments are read through GetArgumentBool with true as
        /// the fallback, which matches the name-only overload's true, true.
        /// </summary>
        public Database GetChild(string name, [Optional] object connect, [Optional] object forceDiscover)
        {
            Database child = this.GetChildCore(name, Module1.GetArgumentBool(connect, true), Module1.GetArgumentBool(forceDiscover, true));
            GC.KeepAlive(this);
            return child;
        }

        [ComVisible(false)]
        public Database GetChild(string name, [MarshalAs(UnmanagedType.U1)] bool connect, [MarshalAs(UnmanagedType.U1)] bool forceDiscover)
        {
            return this.GetChildCore(name, connect, forceDiscover);
        }

        [ComVisible(false)]
        public Database GetChild(string name)
        {
            return this.GetChildCore(name, true, true);
        }

        /// <summary>
        /// Builds a request set that names prop with an empty string value. It replaces that set
        /// with the one GetPropertiesCore returns for name, then reads prop from the result.
        /// </summary>
        public string GetProperty(string name, string prop)
        {
            PropertySet propertySet = new PropertySet(this._callback);
            propertySet.SetPropertyCore(prop, "", PropertySet.TagString);
            propertySet = this.GetPropertiesCore(name, propertySet);
            return propertySet.GetProperty(prop);
        }

        /// <summary>
        /// Properties is narrowed with `as`, so an omitted or wrong-typed argument reaches
        /// GetPropertiesCore as null.
        /// </summary>
        public PropertySet GetProperties(string name, [Optional] object properties)
        {
            return this.GetPropertiesCore(name, properties as PropertySet);
        }

        [ComVisible(false)]
        public PropertySet GetProperties(string name, PropertySet properties)
        {
            return this.GetPropertiesCore(name, properties);
        }

        [ComVisible(false)]
        public PropertySet GetProperties(string name)
        {
            return this.GetPropertiesCore(name, null);
        }

        /// <summary>
        /// Schema and properties are optional and each becomes null when omitted or of another
        /// type. The result is the string returned by InsertCore.
        /// </summary>
        public string Insert(string name, string type, [Optional] object schema, [Optional] object properties)
        {
            return this.InsertCore(name, type, schema as Schema, properties as PropertySet);
        }

        [ComVisible(false)]
        public string Insert(string name, string type, Schema schema, PropertySet properties)
        {
            return this.InsertCore(name, type, schema, properties);
        }

        [ComVisible(false)]
        public string Insert(string name, string type, Schema schema)
        {
            return this.InsertCore(name, type, schema, null);
        }

        [ComVisible(false)]
        public string Insert(string name, string type)
        {
            return this.InsertCore(name, type, null, null);
        }

        /// <summary>
        /// Migrate and Refresh send a blank control action, the same one whose check form the
        /// CanMigrate and CanRefresh getters query.
        /// </summary>
        public void Migrate()
        {
            this.ControlBlank(ActionMigrate);
        }

        public void Refresh()
        {
            this.ControlBlank(ActionRefresh);
        }

        /// <summary>
        /// Runs text at once and returns a Table. RunCompile instead returns a Command that can be
        /// run later with its own values.
        /// </summary>
        public Table Run(string text, [Optional] object values)
        {
            return this.RunCore(text, values as ValueSet);
        }

        [ComVisible(false)]
        public Table Run(string text, ValueSet values)
        {
            return this.RunCore(text, values);
        }

        [ComVisible(false)]
        public Table Run(string text)
        {
            return this.RunCore(text, null);
        }

        public Command RunCompile(string text, [Optional] object values)
        {
            return this.RunCompileCore(text, values as ValueSet);
        }

        [ComVisible(false)]
        public Command RunCompile(string text, ValueSet values)
        {
            return this.RunCompileCore(text, values);
        }

        [ComVisible(false)]
        public Command RunCompile(string text)
        {
            return this.RunCompileCore(text, null);
        }

        /// <summary>
        /// A path that is omitted or not a string becomes null, the same as the parameterless Save.
        /// </summary>
        public void Save([Optional] object path)
        {
            this.ControlSave(ActionSave, path as string);
        }

        [ComVisible(false)]
        public void Save(string path)
        {
            this.ControlSave(ActionSave, path);
        }

        [ComVisible(false)]
        public void Save()
        {
            this.ControlSave(ActionSave, null);
        }

        /// <summary>
        /// Same path handling as Save, but with the compacting action.
        /// </summary>
        public void SaveCompact([Optional] object path)
        {
            this.ControlSave(ActionSaveCompact, path as string);
        }

        [ComVisible(false)]
        public void SaveCompact(string path)
        {
            this.ControlSave(ActionSaveCompact, path);
        }

        [ComVisible(false)]
        public void SaveCompact()
        {
            this.ControlSave(ActionSaveCompact, null);
        }

        /// <summary>
        /// Wraps a single string property in a new PropertySet and sends it through
        /// SetPropertiesCore, the same path SetProperties uses.
        /// </summary>
        public void SetProperty(string name, string prop, string value)
        {
            PropertySet propertySet = new PropertySet(this._callback);
            propertySet.SetPropertyCore(prop, value, PropertySet.TagString);
            this.SetPropertiesCore(name, propertySet);
        }

        /// <summary>
        /// Properties is narrowed with `as`, so a non-PropertySet argument reaches
        /// SetPropertiesCore as null.
        /// </summary>
        public void SetProperties(string name, object properties)
        {
            this.SetPropertiesCore(name, properties as PropertySet);
        }

        [ComVisible(false)]
        public void SetProperties(string name, PropertySet properties)
        {
            this.SetPropertiesCore(name, properties);
        }

        public void Release()
        {
        }

        /// <summary>
        /// Releases the database handle only on the disposing path, with the same corrupted-state
        /// attribute as the other wrappers.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this._database.Dispose();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class Application
    {
        private Callback _callback;

        /// <summary>
        /// Context and Root construct Application objects, each passing its own callback, so every
        /// object made here shares that callback.
        /// </summary>
        internal Application(Callback callback)
        {
            this._callback = callback;
        }

        /// <summary>
        /// Missing arguments fall back to technology "callaren", an empty connection and
        /// forceDiscover true, the same values the parameterless overload passes.
        /// </summary>
        public Database CreateDatabase([Optional] object technology, [Optional] object connection, [Optional] object forceDiscover)
        {
            Database database = this.CreateDatabaseCore(Module1.GetArgumentString(technology, "callaren"), Module1.GetArgumentString(connection, ""), Module1.GetArgumentBool(forceDiscover, true));
            GC.KeepAlive(this);
            return database;
        }

        [ComVisible(false)]
        public Database CreateDatabase(string technology, string connection, [MarshalAs(UnmanagedType.U1)] bool forceDiscover)
        {
            return this.CreateDatabaseCore(technology, connection, forceDiscover);
        }

        [ComVisible(false)]
        public Database CreateDatabase()
        {
            return this.CreateDatabaseCore("callaren", "", true);
        }

        /// <summary>
        /// Builders and sets made here take the shared callback, so they work against the same host
        /// as the databases.
        /// </summary>
        public GeomBuilder CreateGeomBuilder()
        {
            return new GeomBuilder(this._callback);
        }

        public TileBuilder CreateTileBuilder()
        {
            return new TileBuilder(this._callback);
        }

        public Schema CreateSchema()
        {
            return new Schema(this._callback);
        }

        public TypeConverter CreateTypeConverter()
        {
            return new TypeConverter(this._callback);
        }

        /// <summary>
        /// The generic form keeps the caller's type T. The Obj form below reads each coordinate as
        /// a double, with 0 for a missing one.
        /// </summary>
        public Point<T> CreatePoint<T>(T x, T y)
        {
            return new Point<T>(x, y);
        }

        /// <summary>
        /// For example, CreatePointObj(2.5) gives a point at 2.5, 0.
        /// </summary>
        public PointWrapper CreatePointObj([Optional] object x, [Optional] object y)
        {
            PointWrapper point = new PointWrapper(Module1.GetArgumentDouble(x, 0d), Module1.GetArgumentDouble(y, 0d));
            GC.KeepAlive(this);
            return point;
        }

        public Point3<T> CreatePoint3<T>(T x, T y, T z)
        {
            return new Point3<T>(x, y, z);
        }

        public Point3Wrapper CreatePoint3Obj([Optional] object x, [Optional] object y, [Optional] object z)
        {
            Point3Wrapper point = new Point3Wrapper(Module1.GetArgumentDouble(x, 0d), Module1.GetArgumentDouble(y, 0d), Module1.GetArgumentDouble(z, 0d));
            GC.KeepAlive(this);
            return point;
        }

        public Point4<T> CreatePoint4<T>(T x, T y, T z, T w)
        {
            return new Point4<T>(x, y, z, w);
        }

        public Point4Wrapper CreatePoint4Obj([Optional] object x, [Optional] object y, [Optional] object z, [Optional] object w)
        {
            Point4Wrapper point = new Point4Wrapper(Module1.GetArgumentDouble(x, 0d), Module1.GetArgumentDouble(y, 0d), Module1.GetArgumentDouble(z, 0d), Module1.GetArgumentDouble(w, 0d));
            GC.KeepAlive(this);
            return point;
        }

        public PropertySet CreatePropertySet()
        {
            return new PropertySet(this._callback);
        }

        /// <summary>
        /// strict falls back to false when omitted, matching the one-argument overload.
        /// </summary>
        public PropertySet CreatePropertySetParse(string packed, [Optional] object strict)
        {
            PropertySet propertySet = new PropertySet(this._callback);
            propertySet.SetPropertiesParse(packed, Module1.GetArgumentBool(strict, false));
            GC.KeepAlive(this);
            return propertySet;
        }

        [ComVisible(false)]
        public PropertySet CreatePropertySetParse(string packed, [MarshalAs(UnmanagedType.U1)] bool strict)
        {
            PropertySet propertySet = new PropertySet(this._callback);
            propertySet.SetPropertiesParse(packed, strict);
            return propertySet;
        }

        [ComVisible(false)]
        public PropertySet CreatePropertySetParse(string packed)
        {
            PropertySet propertySet = new PropertySet(this._callback);
            propertySet.SetPropertiesParse(packed, false);
            return propertySet;
        }

        /// <summary>
        /// Internal form of the typed parse overload, with the same two steps.
        /// </summary>
        internal PropertySet CreatePropertySetParseCore(string packed, [MarshalAs(UnmanagedType.U1)] bool strict)
        {
            PropertySet propertySet = new PropertySet(this._callback);
            propertySet.SetPropertiesParse(packed, strict);
            return propertySet;
        }

        public ValueSet CreateValueSet()
        {
            return new ValueSet(this._callback);
        }

        /// <summary>
        /// Passes straight through to the callback. ExportFile makes the same call with mayOpen
        /// false.
        /// </summary>
        public string GetTechnologyForFile(string file, [MarshalAs(UnmanagedType.U1)] bool mayOpen)
        {
            string technology = this._callback.GetTechnologyForFile(file, mayOpen);
            GC.KeepAlive(this);
            return technology;

        }
    }

    public class Context
    {
        /// <summary>
        /// Callback given to each Application this context hands out.
        /// </summary>
        private Callback _callback;

        internal Context(Callback callback)
        {
            this._callback = callback;
        }

        /// <summary>
        /// A new Application is built on every read, so two reads give two separate objects sharing
        /// one callback.
        /// </summary>
        public Application Application
        {
            get
            {
                return new Application(this._callback);
            }
        }
    }

    public class Root : IDisposable
    {
        /// <summary>
        /// Callback whose Shutdown is called when this root is released or disposed.
        /// </summary>
        private Callback _callback;

        /// <summary>
        /// Release calls the callback's Shutdown, the same as Dispose, so calling both shuts down twice.
        /// </summary>
        private void Release()
        {
            this._callback.Shutdown();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Like Context.Application, this builds a new Application over the shared callback on
        /// every read.
        /// </summary>
        public Application Application
        {
            get
            {
                return new Application(this._callback);
            }
        }

        /// <summary>
        /// Shuts the callback down only on the disposing path. KeepAlive keeps this Root reachable
        /// until Shutdown has returned.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this._callback.Shutdown();
                GC.KeepAlive(this);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
