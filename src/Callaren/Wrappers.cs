namespace Callaren
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Forms;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using Handles;

    /// <summary>
    /// Table representation.
    /// </summary>
    public partial class Table : IDisposable
    {
        /// <summary>
        /// Reference to elements of callback structure to prevent GC.
        /// </summary>
        private Wrappers.Callback _callback;

        /// <summary>
        /// C# handle wrapping C ap_table.
        /// </summary>
        private readonly Handles.Handle _table;

        /// <summary>
        /// Can records be deleted from table?
        /// </summary>
        private const int OptsTableDelete = 1;

        /// <summary>
        /// Can records be inserted into table?
        /// </summary>
        private const int OptsTableInsert = 2;

        /// <summary>
        /// Can records in table be updated?
        /// </summary>
        private const int OptsTableUpdate = 4;

        /// <summary>
        /// Can table be redesigned?
        /// </summary>
        private const int OptsTableDesign = 8;

        /// <summary>
        /// Can table be renamed?
        /// </summary>
        private const int OptsTableRename = 16;

        /// <summary>
        /// Prefix for field version scope.
        /// </summary>
        private const string ActionValueVersionPrefixField = "VersionField";

        /// <summary>
        /// Version scope for table as whole.
        /// </summary>
        private const string VersionTable = "VersionTable";

        /// <summary>
        /// Version scope for table fields.
        /// </summary>
        private const string VersionTableFields = "VersionTableFields";

        /// <summary>
        /// Version scope for table records.
        /// </summary>
        private const string VersionTableRecords = "VersionTableRecords";

        /// <summary>
        /// Version scope for table store.
        /// </summary>
        private const string VersionTableStore = "VersionTableStore";

        /// <summary>
        /// Value name for contained spatial search option.
        /// </summary>
        private const string NameValueSearchContained = "searchcontained";

        /// <summary>
        /// Value name for search grid size in X.
        /// </summary>
        private const string NameValueSearchGridSizeX = "searchgridsizex";

        /// <summary>
        /// Value name for search grid size in Y.
        /// </summary>
        private const string NameValueSearchGridSizeY = "searchgridsizey";

        /// <summary>
        /// Value name for search grid true geometries option.
        /// </summary>
        private const string NameValueSearchGridTrueGeoms = "searchgridtruegeoms";

        /// <summary>
        /// Value name for reverse search option.
        /// </summary>
        private const string NameValueSearchReverse = "searchreverse";

        /// <summary>
        /// Get underlying handle.
        /// </summary>
        internal Int64 GetHandle()
        {
            // Data is read into a local before KeepAlive, so this table stays reachable until the
            // read has completed.
            Int64 ret = _table.Data;
            // The returned value is a plain number with no reference back to this table. It does
            // not keep the table alive, and the caller must hold the table for as long as the
            // value is used.
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Can this table be deleted?
        /// </summary>
        public bool CanDelete
        {
            // U1 makes this bool cross the interop boundary as one byte instead of the default
            // four-byte Win32 BOOL. All bool getters and bool parameters in these classes use the
            // same form, and new ones must match.
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Only bit 0 is tested, so any odd options value allows delete. Options 13 allow
                // it and options 12 do not.
                return ((this.GetOpts() & OptsTableDelete) != 0);
            }
        }

        /// <summary>
        /// Can this table be redesigned?
        /// </summary>
        public bool CanDesign
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // The options value is shifted so the design bit, value 8, lands in bit 0, and
                // OptsTableDelete serves only as the mask 1. With options 13 (1 + 4 + 8), 13 >> 3
                // is 1 and 1 & 1 is 1, so the table can be redesigned. With options 7, 7 >> 3 is 0
                // and design is refused.
                return (((this.GetOpts() >> 3) & OptsTableDelete) != 0);
            }
        }

        /// <summary>
        /// Can this table version be queried?
        /// </summary>
        public bool CanGetVersions
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Support is decided by the sign of the table-wide version, not by an options bit.
                // Any non-negative result, 0 included, counts as support. This call passes -1 as
                // the second argument, while the two version getters below pass 0.
                return (this.ControlGetVersion(VersionTable, -1) >= 0);
            }
        }

        /// <summary>
        /// Can this table insert records?
        /// </summary>
        public bool CanInsert
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // The insert bit has value 2, so one shift moves it to bit 0 before masking with
                // 1. With options 13, 13 >> 1 is 6 and 6 & 1 is 0, so insert is refused. With
                // options 3, 3 >> 1 is 1, so insert is allowed.
                return (((this.GetOpts() >> 1) & OptsTableDelete) != 0);
            }
        }

        /// <summary>
        /// Can this table be renamed?
        /// </summary>
        public bool CanRename
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // The rename bit has value 16, so four shifts move it to bit 0. With options 13
                // the result is 0 and rename is refused. With options 17 (1 + 16) the result is 1
                // and rename is allowed.
                return (((this.GetOpts() >> 4) & OptsTableDelete) != 0);
            }
        }

        /// <summary>
        /// Can this table update records?
        /// </summary>
        public bool CanUpdate
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // The update bit has value 4, so two shifts move it to bit 0. With options 13, 13
                // >> 2 is 3 and 3 & 1 is 1, so update is allowed. With options 8, 8 >> 2 is 2 and
                // 2 & 1 is 0, so update is refused.
                return (((this.GetOpts() >> 2) & OptsTableDelete) != 0);
            }
        }

        /// <summary>
        /// Delete a record from index.
        /// </summary>
        /// <param name="index">
        /// Name of primary key to use to delete. Must be existing one.
        /// </param>
        /// <param name="keys">
        /// ValueSet object holding primary key values.
        /// </param>
        /// <returns>
        /// Internal id for deleted record on success &gt;= 0. If error, less than zero.
        /// <see cref="E_MF_ERROR"/> indicates no match found. Any other negative value
        /// means error.
        /// </returns>
        public Int64 Delete(string index, object keys)
        {
            // The as cast never throws. A COM caller passing anything other than a ValueSet,
            // including an omitted or wrongly typed argument, reaches DeleteCore with null.
            return this.DeleteCore(index, keys as ValueSet);
        }

        /// <summary>
        /// Delete a record from index.
        /// </summary>
        /// <param name="index">
        /// Name of primary key to use to delete. Must be existing one.
        /// </param>
        /// <param name="keys">
        /// ValueSet object holding primary key values.
        /// </param>
        /// <returns>
        /// Internal id for deleted record on success &gt;= 0. If error, less than zero.
        /// <see cref="E_MF_ERROR"/> indicates no match found. Any other negative value
        /// means error.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Int64 Delete(string index, ValueSet keys)
        {
            // This typed overload is marked not COM-visible. COM clients reach the object-typed
            // overload instead, so both must keep calling the same core method.
            return this.DeleteCore(index, keys);
        }

        /// <summary>
        /// Delete multiple records from index.
        /// </summary>
        /// <param name="index">
        /// Name of primary key to use to delete. Must be existing one.
        /// </param>
        /// <param name="sequence">
        /// ValueSet object holding one per sequence record of values for keys.
        /// </param>
        /// <returns>
        /// Internal id for first deleted record on success &gt;= 0. Otherwise negative value.
        /// <see cref="E_MF_ERROR"/> indicates no match found.
        /// </returns>
        public Int64 DeleteBatch(string index, object sequence)
        {
            // A non-Sequence argument becomes null through the as cast instead of raising a cast
            // error.
            return this.DeleteBatchCore(index, sequence as Sequence);
        }

        /// <summary>
        /// Delete multiple records from index.
        /// </summary>
        /// <param name="index">
        /// Name of primary key to use to delete. Must be existing one.
        /// </param>
        /// <param name="sequence">
        /// ValueSet object holding one per sequence record of values for keys.
        /// </param>
        /// <returns>
        /// Internal id for first deleted record on success &gt;= 0. Otherwise negative value.
        /// <see cref="E_MF_ERROR"/> indicates no match found.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Int64 DeleteBatch(string index, Sequence sequence)
        {
            return this.DeleteBatchCore(index, sequence);
        }

        /// <summary>
        /// Alter table design.
        /// </summary>
        /// <param name="schema">
        /// New schema for table.
        /// </param>
        /// <param name="properties">
        /// Properties for table.
        /// </param>
        public void Design(object schema, [OptionalAttribute] object properties)
        {
            // schema and properties are cast separately. An omitted optional argument arrives from
            // COM as a Missing value, and the as cast turns it into null, the same as the
            // one-argument overload.
            this.DesignCore(schema as Schema, properties as PropertySet);
        }

        /// <summary>
        /// Alter table design.
        /// </summary>
        /// <param name="schema">
        /// New schema for table.
        /// </param>
        /// <param name="properties">
        /// Properties for table.
        /// </param>
        [ComVisibleAttribute(false)]
        public void Design(Schema schema, PropertySet properties)
        {
            this.DesignCore(schema, properties);
        }

        /// <summary>
        /// Alter table design.
        /// </summary>
        /// <param name="schema">
        /// New schema for table.
        /// </param>
        [ComVisibleAttribute(false)]
        public void Design(Schema schema)
        {
            // null properties match what the COM overload passes when properties is omitted.
            this.DesignCore(schema, null);
        }

        /// <summary>
        /// Get version of table as whole or individual fields.
        /// Call with scope "" or "*" to get version of table as whole.
        /// Call with field name to get version for that field.
        /// Version is long that should be one higher (or more) than
        /// last.
        /// If table can have versions, later version.
        /// </summary>
        /// <returns>
        /// Version of table or field.
        /// </returns>
        public Int64 GetVersionField(string field)
        {
            // The scope is the field prefix, a dot and the field name. Field "Name" gives
            // "VersionField.Name". A null field concatenates as empty and gives "VersionField."
            // with nothing after the dot.
            Int64 ret = this.ControlGetVersion(ActionValueVersionPrefixField + "." + field, 0);
            // Keeps the table reachable until the version read has returned.
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Get version of table as whole or individual fields.
        /// Call with scope "" or "*" to get version of table as whole.
        /// Call with field name to get version for that field.
        /// Version is long that should be one higher (or more) than
        /// last.
        /// If table can have versions, later version.
        /// </summary>
        /// <returns>
        /// Version of table or table.
        /// </returns>
        public Int64 GetVersionScope(string scope)
        {
            // The scope string is passed through unchanged. Callers can pass any scope the table
            // accepts, such as the VersionTable, VersionTableFields, VersionTableRecords or
            // VersionTableStore names declared above.
            return this.ControlGetVersion(scope, 0);
        }

        /// <summary>
        /// Insert a record into table.
        /// </summary>
        /// <param name="values">
        /// Values to insert.
        /// </param>
        /// <returns>
        /// Internal id for inserted record on success &gt;= 0. Otherwise negative value.
        /// </returns>
        public Int64 Insert(object values)
        {
            // Any argument that is not a ValueSet reaches InsertCore as null.
            return this.InsertCore(values as ValueSet);
        }

        /// <summary>
        /// Insert a record into table.
        /// </summary>
        /// <param name="values">
        /// Values to insert.
        /// </param>
        /// <returns>
        /// Internal id for inserted record on success &gt;= 0. Otherwise negative value.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Int64 Insert(ValueSet values)
        {
            return this.InsertCore(values);
        }

        /// <summary>
        /// Insert multiple records into table.
        /// </summary>
        /// <param name="sequence">
        /// ValueSet holding one record per sequence element.
        /// </param>
        /// <returns>
        /// Internal id of first record on success &gt;= 0. Otherwise negative value.
        /// </returns>
        public Int64 InsertBatch(object sequence)
        {
            // Any argument that is not a Sequence reaches InsertBatchCore as null.
            return this.InsertBatchCore(sequence as Sequence);
        }

        /// <summary>
        /// Insert multiple records into table.
        /// </summary>
        /// <param name="sequence">
        /// ValueSet holding one record per sequence element.
        /// </param>
        /// <returns>
        /// Internal id of first record on success &gt;= 0. Otherwise negative value.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Int64 InsertBatch(Sequence sequence)
        {
            return this.InsertBatchCore(sequence);
        }

        /// <summary>
        /// Insert a record into table.
        /// </summary>
        /// <param name="values">
        /// Values to insert.
        /// </param>
        /// <param name="index">
        /// Name of primary key to capture. If "" or not valid, no capture.
        /// </param>
        /// <param name="keys">
        /// If <code>index</code> non-null and table has valid primary
        /// key of that name, ValueSet to receive values of captured primary key for insert.
        /// </param>
        /// <returns>
        /// Internal id for inserted record on success &gt;= 0. Otherwise negative value.
        /// </returns>
        public Int64 InsertCaptureKeys(object values, string index, object keys)
        {
            // values and keys are cast independently. Either one of the wrong type becomes null
            // without an error, while index is passed through as given.
            return this.InsertCaptureKeysCore(values as ValueSet, index, keys as ValueSet);
        }

        /// <summary>
        /// Insert a record into table.
        /// </summary>
        /// <param name="values">
        /// Values to insert.
        /// </param>
        /// <param name="index">
        /// Name of primary key to capture. If "" or not valid, no capture.
        /// </param>
        /// <param name="keys">
        /// If <code>index</code> non-null and table has valid primary
        /// key of that name, ValueSet to receive values of captured primary key for insert.
        /// </param>
        /// <returns>
        /// Internal id for inserted record on success &gt;= 0. Otherwise negative value.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Int64 InsertCaptureKeys(ValueSet values, string index, ValueSet keys)
        {
            return this.InsertCaptureKeysCore(values, index, keys);
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>default</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <see langword="null"/> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        public Sequence Search(string index, object keys, object fields)
        {
            // fields arrives from COM as an untyped object and is turned into a string array here.
            // Both overloads then reach SearchCore with the same argument types.
            string[] fieldNames = Module1.ToStringArray(fields);
            Sequence ret = this.SearchCore(index, keys as ValueSet, fieldNames);
            // Keeps the table reachable through the field conversion and the search.
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>null</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <code>null</code> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Sequence Search(string index, ValueSet keys, string[] fields)
        {
            // No conversion happens here, so a null fields array reaches SearchCore unchanged.
            return this.SearchCore(index, keys, fields);
        }

        /// <summary>
        /// Search all records in table and return them in default order.
        /// </summary>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        public Sequence SearchAll(object fields)
        {
            // Same field conversion as Search, so COM and typed callers reach SearchAllCore alike.
            string[] fieldNames = Module1.ToStringArray(fields);
            Sequence ret = this.SearchAllCore(fieldNames);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Search all records in table and return them in default order.
        /// </summary>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Sequence SearchAll(string[] fields)
        {
            // A null array passes through unchanged.
            return this.SearchAllCore(fields);
        }

        /// <summary>
        /// Get options for ascending or descending search for table.
        /// </summary>
        /// <param name="ascending">
        /// True to search ascending, false to search descending.
        /// </param>
        /// <returns>
        /// Null or options as ValueSet object.
        /// </returns>
        private ValueSet GetSearchOptsBTree([MarshalAsAttribute(UnmanagedType.U1)] bool ascending)
        {
            // Ascending is the order used when no options are given, so only descending needs a
            // set. Returning null for ascending keeps the call identical to SearchBatch.
            if (!ascending)
            {
                // The new set receives this table's callback, like every ValueSet and PropertySet
                // these wrappers create.
                ValueSet ret = new ValueSet(this._callback);
                // A descending request yields a set with the single entry searchreverse set to
                // true. No other search option is written.
                ret.AddValue(NameValueSearchReverse, true);
                GC.KeepAlive(this);
                return ret;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get options for touch or contain spatial search for R-tree table.
        /// </summary>
        /// <param name="touching">
        /// If true, search all records that touch bounds. Otherwise search
        /// only records that fall contained inside bounds.
        /// </param>
        /// <returns>
        /// Null or options as ValueSet object.
        /// </returns>
        private ValueSet GetSearchOptsRTree([MarshalAsAttribute(UnmanagedType.U1)] bool touching)
        {
            // Touching is the spatial test used when no options are given, so only a contained
            // search needs a set. Touching returns null.
            if (!touching)
            {
                ValueSet ret = new ValueSet(this._callback);
                // touching false yields a set holding only searchcontained set to true.
                ret.AddValue(NameValueSearchContained, true);
                GC.KeepAlive(this);
                return ret;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get options for touch or contain spatial search for R-tree table.
        /// </summary>
        /// <param name="touching">
        /// If true, search all records that touch bounds. Otherwise search
        /// only records that fall contained inside bounds.
        /// </param>
        /// <param name="cx">
        /// Decimate using dithered grid of this size.
        /// If <code>cy</code> is zero, dither in each axis is this size.
        /// Otherwise dither grid in X is cx and grid in Y is cy.
        /// </param>
        /// <param name="cy">
        /// Dither size in Y. If zero, use cx.
        /// </param>
        /// <param name="allowReduce">
        /// If true, allow algorithm to collapse rows with identical row numbers,
        /// which does not necessarily produce same image as if ungrided.
        /// </param>
        /// <returns>
        /// Null or options as ValueSet object.
        /// </returns>
        private ValueSet GetSearchOptsRTreeThin([MarshalAsAttribute(UnmanagedType.U1)] bool touching, int cx, int cy, [MarshalAsAttribute(UnmanagedType.U1)] bool allowReduce)
        {
            // Options are built only when both grid sizes are positive; a cy of zero takes cx. If
            // either is still zero or negative, nothing is built, so touching and allowReduce are
            // dropped as well. The search then runs unthinned with no options, which is the same
            // as a touching search in GetSearchOptsRTree.
            if (cy == 0) cy = cx;
            if (cx > 0 && cy > 0)
            {
                ValueSet ret = new ValueSet(this._callback);

                // The contained flag follows the same rule as in GetSearchOptsRTree: it is written
                // only when touching is false. Touching is what an absent flag means.
                if (!touching)
                {
                    ret.AddValue(NameValueSearchContained, true);
                }

                // Example: cx 4, cy 2, touching false and allowReduce false give a set of four
                // entries: searchcontained true, searchgridsizex 4, searchgridsizey 2 and
                // searchgridtruegeoms true. With touching true and allowReduce true, only the two
                // size entries remain.
                ret.AddValue(NameValueSearchGridSizeX, cx);
                ret.AddValue(NameValueSearchGridSizeY, cy);

                // Row collapsing is permitted by leaving this entry out. Writing
                // searchgridtruegeoms is how a caller refuses the reduction.
                if (!allowReduce)
                {
                    ret.AddValue(NameValueSearchGridTrueGeoms, true);
                }

                GC.KeepAlive(this);
                return ret;
            }
            else
            {
                // This one null covers every non-positive size, whatever touching and allowReduce
                // were. Callers cannot tell an ignored request from a plain search.
                return null;
            }
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>default</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <see langword="null"/> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        public Sequence SearchBatch(string index, object keys, object fields)
        {
            string[] fieldNames = Module1.ToStringArray(fields);
            // Null options give the plain batch search, which is the same as an ascending B-tree
            // search or a touching R-tree search.
            Sequence ret = this.SearchBatchCore(index, keys as ValueSet, fieldNames, null);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>null</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <code>null</code> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Sequence SearchBatch(string index, ValueSet keys, string[] fields)
        {
            // Same null options as the COM overload above.
            return this.SearchBatchCore(index, keys, fields, null);
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>default</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <see langword="null"/> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <param name="ascending">
        /// If true, search ascending. Otherwise search descending.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        public Sequence SearchBatchBTree(string index, object keys, object fields, [MarshalAsAttribute(UnmanagedType.U1)] bool ascending)
        {
            // Options and field names are independent of each other, so the order of these two
            // steps does not matter.
            ValueSet opts = this.GetSearchOptsBTree(ascending);
            string[] fieldNames = Module1.ToStringArray(fields);

            return this.SearchBatchCore(index, keys as ValueSet, fieldNames, opts);
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>null</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <code>null</code> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <param name="ascending">
        /// If true, search ascending. Otherwise search descending.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Sequence SearchBatchBTree(string index, ValueSet keys, string[] fields, [MarshalAsAttribute(UnmanagedType.U1)] bool ascending)
        {
            // Options are built inline, so ascending true gives SearchBatchCore null options,
            // exactly as SearchBatch does.
            return this.SearchBatchCore(index, keys, fields, this.GetSearchOptsBTree(ascending));
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>default</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <see langword="null"/> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <param name="touching">
        /// If true, search all records that touch bounds. Otherwise search
        /// only records that fall contained inside bounds.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        public Sequence SearchBatchRTree(string index, object keys, object fields, [MarshalAsAttribute(UnmanagedType.U1)] bool touching)
        {
            // touching true leaves opts null, so this call then matches SearchBatch.
            ValueSet opts = this.GetSearchOptsRTree(touching);
            string[] fieldNames = Module1.ToStringArray(fields);

            return this.SearchBatchCore(index, keys as ValueSet, fieldNames, opts);
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>null</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <code>null</code> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <param name="touching">
        /// If true, search all records that touch bounds. Otherwise search
        /// only records that fall contained inside bounds.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Sequence SearchBatchRTree(string index, ValueSet keys, string[] fields, [MarshalAsAttribute(UnmanagedType.U1)] bool touching)
        {
            // Same options rule as the COM overload: only touching false produces a set.
            return this.SearchBatchCore(index, keys, fields, this.GetSearchOptsRTree(touching));
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>default</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <see langword="null"/> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <param name="allowReduce">
        /// If true, allow algorithm to collapse rows with identical row numbers
        /// which does not necessarily produce same image as if ungrided.
        /// </param>
        /// <param name="cx">
        /// Decimate using dithered grid of this size.
        /// If <code>cy</code> is zero, dither in each axis is this size.
        /// Otherwise dither grid in X is cx and grid in Y is cy.
        /// </param>
        /// <param name="cy">
        /// Dither size in Y. If zero, use cx.
        /// </param>
        /// <param name="touching">
        /// If true, search all records that touch bounds. Otherwise search
        /// only records that fall contained inside bounds.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        public Sequence SearchBatchRTreeThin(string index, object keys, object fields, [MarshalAsAttribute(UnmanagedType.U1)] bool touching, int cx, int cy, [MarshalAsAttribute(UnmanagedType.U1)] bool allowReduce)
        {
            // When either grid size is not positive, opts is null here. This overload then behaves
            // like SearchBatchRTree with touching true, even if touching was passed as false.
            ValueSet opts = this.GetSearchOptsRTreeThin(touching, cx, cy, allowReduce);
            string[] fieldNames = Module1.ToStringArray(fields);

            return this.SearchBatchCore(index, keys as ValueSet, fieldNames, opts);
        }

        /// <summary>
        /// Search for and return records.
        /// </summary>
        /// <param name="index">
        /// Search using named index.
        /// <code>null</code> searches in default order without index.
        /// </param>
        /// <param name="keys">
        /// Values for key.
        /// <code>null</code> creates empty list.
        /// </param>
        /// <param name="fields">
        /// Fields to extract.
        /// If null returns full record.
        /// </param>
        /// <param name="allowReduce">
        /// If true, allow algorithm to collapse rows with identical row numbers,
        /// which does not necessarily produce same image as if ungrided.
        /// </param>
        /// <param name="cx">
        /// Decimate using dithered grid of this size.
        /// If <code>cy</code> is zero, dither in each axis is this size.
        /// Otherwise dither grid in X is cx and grid in Y is cy.
        /// </param>
        /// <param name="cy">
        /// Dither size in Y. If zero, use cx.
        /// </param>
        /// <param name="touching">
        /// If true, search all records that touch bounds. Otherwise search
        /// only records that fall contained inside bounds.
        /// </param>
        /// <returns>
        /// Empty sequence or sequence with one or more ValueSet elements, each holding
        /// the requested fields of a record.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Sequence SearchBatchRTreeThin(string index, ValueSet keys, string[] fields, [MarshalAsAttribute(UnmanagedType.U1)] bool touching, int cx, int cy, [MarshalAsAttribute(UnmanagedType.U1)] bool allowReduce)
        {
            // The same fallback applies: a non-positive cx or cy produces null options, and the
            // search runs as a plain touching search.
            return this.SearchBatchCore(index, keys, fields, this.GetSearchOptsRTreeThin(touching, cx, cy, allowReduce));
        }

        /// <summary>
        /// Update a record in the table.
        /// </summary>
        /// <param name="index">
        /// Primary key to use to find record to update.
        /// </param>
        /// <param name="keys">
        /// Key to find matching record to update.
        /// </param>
        /// <param name="values">
        /// Values to update.
        /// </param>
        /// <returns>
        /// Id of updated record on success &gt;= 0. Otherwise negative value.
        /// If non-negative value is not equal to length of values, it
        /// means sub-optimal but still successful insert.
        /// </returns>
        public Int64 Update(string index, object keys, object values)
        {
            // keys and values are cast independently. Either one of the wrong type reaches
            // UpdateCore as null.
            return this.UpdateCore(index, keys as ValueSet, values as ValueSet);
        }

        /// <summary>
        /// Update a record in the table.
        /// </summary>
        /// <param name="index">
        /// Primary key to use to find record to update.
        /// </param>
        /// <param name="keys">
        /// Key to find matching record to update.
        /// </param>
        /// <param name="values">
        /// Values to update.
        /// </param>
        /// <returns>
        /// Id of updated record on success &gt;= 0. Otherwise negative value.
        /// If non-negative value is not equal to length of values, it
        /// means sub-optimal but still successful insert.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Int64 Update(string index, ValueSet keys, ValueSet values)
        {
            return this.UpdateCore(index, keys, values);
        }

        /// <summary>
        /// Update multiple records in table.
        /// </summary>
        /// <param name="index">
        /// Primary key to use to find record to update.
        /// </param>
        /// <param name="sequence">
        /// Sequence of values to update.
        /// </param>
        /// <returns>
        /// Id of first updated record on success &gt;= 0. Otherwise negative value.
        /// If non-negative value is not equal to length of values, it
        /// means sub-optimal but still successful insert.
        /// </returns>
        public Int64 UpdateBatch(string index, object sequence)
        {
            // A non-Sequence argument becomes null.
            return this.UpdateBatchCore(index, sequence as Sequence);
        }

        /// <summary>
        /// Update multiple records in table.
        /// </summary>
        /// <param name="index">
        /// Primary key to use to find record to update.
        /// </param>
        /// <param name="sequence">
        /// Sequence of values to update.
        /// </param>
        /// <returns>
        /// Id of first updated record on success &gt;= 0. Otherwise negative value.
        /// If non-negative value is not equal to length of values, it
        /// means sub-optimal but still successful insert.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Int64 UpdateBatch(string index, Sequence sequence)
        {
            return this.UpdateBatchCore(index, sequence);
        }

        /// <summary>
        /// Called on release of table; nothing to release here.
        /// </summary>
        public void Release()
        {
        }

        /// <summary>
        /// Release table handle when disposing.
        /// </summary>
        /// <param name="disposing">
        /// True if calling for disposing (not possible from a finalizer)
        /// or false if calling from a finalizer.
        /// </param>
        [HandleProcessCorruptedStateExceptionsAttribute]
        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)]bool disposing)
        {
            // Only an explicit Dispose releases the table handle. On the finalizer path other
            // managed objects may already have been finalized, so the handle is left alone.
            if (disposing)
            {
                ((IDisposable)(this._table)).Dispose();
            }

            return;
        }

        /// <summary>
        /// Dispose of table.
        /// </summary>
        public void Dispose()
        {
            // The handle is released first, and only then is finalization suppressed. If
            // Dispose(true) throws, the finalizer is still registered. KeepAlive holds this object
            // reachable until both steps have returned.
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
            return;
        }
    }

    /// <summary>
    /// Expression object.
    /// </summary>
    public partial class Expression : IDisposable
    {
        /// <summary>
        /// Reference to elements of callback structure to prevent GC.
        /// </summary>
        private Wrappers.Callback _callback;

        /// <summary>
        /// Handle for <code>source</code> parameter expected to hold
        /// ValueSet object for source parameter.
        /// </summary>
        private readonly Handles.HandleContext _source;

        /// <summary>
        /// Handle for value holding values of target values for expression.
        /// </summary>
        private readonly Handles.HandleContext _target;

        /// <summary>
        /// Handle holding a C <see cref="E_MF_EXPRESSION"/>.
        /// </summary>
        private readonly Handles.Handle _expression;

        /// <summary>
        /// Source text.
        /// </summary>
        private string _text;

        /// <summary>
        /// Unpacked <code>source</code> object as value set.
        /// </summary>
        private ValueSet _valuesSource;

        /// <summary>
        /// Unpacked <code>target</code> object as value set.
        /// </summary>
        private ValueSet _valuesTarget;

        /// <summary>
        /// Get text for expression.
        /// </summary>
        public string Text
        {
            get
            {
                return this._text;
            }
        }

        /// <summary>
        /// Evaluate text of expression using parameter associated with each token.
        /// </summary>
        /// <param name="source">
        /// Source parameter corresponding to each token defined in expression.
        /// </param>
        /// <returns>
        /// Null or value set with one entry per target parameter
        /// defined in expression. Calling this can produce warnings
        /// but not errors.
        /// </returns>
        public ValueSet Evaluate([OptionalAttribute] object source)
        {
            // An omitted optional source arrives as a Missing value and becomes null through the
            // cast, the same as calling Evaluate with no argument.
            return this.EvaluateCore(source as ValueSet);
        }

        /// <summary>
        /// Evaluate text of expression using parameter associated with each token.
        /// </summary>
        /// <param name="source">
        /// Source parameter corresponding to each token defined in expression.
        /// </param>
        /// <returns>
        /// Null or value set with one entry per target parameter
        /// defined in expression. Calling this can produce warnings
        /// but not errors.
        /// </returns>
        [ComVisibleAttribute(false)]
        public ValueSet Evaluate(ValueSet source)
        {
            // The typed source is passed unchanged, null included.
            return this.EvaluateCore(source);
        }

        /// <summary>
        /// Evaluate text of expression using parameter associated with each token.
        /// </summary>
        /// <returns>
        /// Value set with one entry per target parameter
        /// defined in expression. Calling this can produce warnings
        /// but not errors.
        /// </returns>
        [ComVisibleAttribute(false)]
        public ValueSet Evaluate()
        {
            // Evaluates with no source set, so no token gets a source value.
            return this.EvaluateCore(null);
        }

        /// <summary>
        /// Get copy of source values.
        /// </summary>
        /// <returns>
        /// Null if no source values or each source value of form <code>name.sub</code>.
        /// If no such values, zero values.
        /// </returns>
        public ValueSet GetSource()
        {
            ValueSet ret = this._valuesSource.CreateCopy(false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Get copy of target values.
        /// </summary>
        /// <returns>
        /// Null if no target values or each target value of form <code>name.sub</code>.
        /// If no such values, zero values.
        /// </returns>
        public ValueSet GetTarget()
        {
            ValueSet ret = this._valuesTarget.CreateCopy(false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Called on release of expression; nothing to release here.
        /// </summary>
        public void Release()
        {
        }

        /// <summary>
        /// Release expression handles when disposing.
        /// </summary>
        /// <param name="disposing">
        /// True if calling for disposing (not possible from a finalizer)
        /// or false if calling from a finalizer.
        /// </param>
        [HandleProcessCorruptedStateExceptionsAttribute]
        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)]bool disposing)
        {
            // On the finalizer path none of the three handles is touched. Other managed objects
            // may already have been finalized then, so only the disposing path releases them.
            if (disposing)
            {
                // Each release is nested in a finally block. A throw while disposing _target still
                // releases _source and then _expression. A throw while disposing _source still
                // releases _expression. The expression handle is always released last, after both
                // context handles.
                try
                {
                    ((IDisposable)(this._target)).Dispose();
                }
                finally
                {
                    try
                    {
                        ((IDisposable)(this._source)).Dispose();
                    }
                    finally
                    {
                        ((IDisposable)(this._expression)).Dispose();
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Dispose of expression.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
            return;
        }
    }

    /// <summary>
    /// Expression parser.
    /// </summary>
    public partial class ExpressionParser : IDisposable
    {
        /// <summary>
        /// Reference to elements of callback structure to prevent GC.
        /// </summary>
        private Wrappers.Callback _callback;

        /// <summary>
        /// Handle wrapping a C <see cref="E_MF_EXPRESSION_PARSER"/>.
        /// </summary>
        private readonly Handles.Handle _parser;

        /// <summary>
        /// Create expression.
        /// </summary>
        /// <param name="text">
        /// Expression text.
        /// </param>
        /// <param name="source">
        /// Source params.
        /// </param>
        /// <returns>
        /// Null or expression.
        /// </returns>
        public Expression CreateExpression(string text, [OptionalAttribute] object source)
        {
            // An omitted or non-ValueSet source becomes null, which gives the same result as the
            // single-argument overload.
            return this.CreateExpressionCore(text, source as ValueSet);
        }

        /// <summary>
        /// Create expression.
        /// </summary>
        /// <param name="text">
        /// Expression text.
        /// </param>
        /// <param name="source">
        /// Source params.
        /// </param>
        /// <returns>
        /// Null or expression.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Expression CreateExpression(string text, ValueSet source)
        {
            return this.CreateExpressionCore(text, source);
        }

        /// <summary>
        /// Create expression with null source.
        /// </summary>
        /// <param name="text">
        /// Expression text.
        /// </param>
        /// <returns>
        /// Null or expression.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Expression CreateExpression(string text)
        {
            // Creates the expression with no source parameters.
            return this.CreateExpressionCore(text, null);
        }

        /// <summary>
        /// Called on release of parser; nothing to release here.
        /// </summary>
        public void Release()
        {
        }

        /// <summary>
        /// Release parser handle when disposing.
        /// </summary>
        /// <param name="disposing">
        /// True if calling for disposing (not possible from a finalizer)
        /// or false if calling from a finalizer.
        /// </param>
        [HandleProcessCorruptedStateExceptionsAttribute]
        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)]bool disposing)
        {
            // The parser handle is released only on the disposing path; a finalizer leaves it
            // alone.
            if (disposing)
            {
                ((IDisposable)(this._parser)).Dispose();
            }

            return;
        }

        /// <summary>
        /// Dispose of expression parser.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
            return;
        }
    }

    /// <summary>
    /// Command.
    /// </summary>
    public partial class Command : IDisposable
    {
        /// <summary>
        /// Reference to elements of callback structure to prevent GC.
        /// </summary>
        private Wrappers.Callback _callback;

        /// <summary>
        /// C# handle wrapping C command.
        /// </summary>
        private readonly Handles.Handle _command;

        /// <summary>
        /// Run command.
        /// </summary>
        /// <param name="values">
        /// Null or ValueSet to pass past of E_MF_READY.
        /// </param>
        /// <returns>
        /// Null or result of command.
        /// </returns>
        public Table Run([OptionalAttribute] object values)
        {
            // An omitted values argument becomes null through the cast, the same as Run().
            return this.RunCore(values as ValueSet);
        }

        /// <summary>
        /// Run command.
        /// </summary>
        /// <param name="values">
        /// Null or ValueSet to pass past of E_MF_READY.
        /// </param>
        /// <returns>
        /// Null or result of command.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Table Run(ValueSet values)
        {
            return this.RunCore(values);
        }

        /// <summary>
        /// Run command.
        /// </summary>
        /// <returns>
        /// Null or result of command.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Table Run()
        {
            // Runs the compiled command with no values.
            return this.RunCore(null);
        }

        /// <summary>
        /// Called on release of command; nothing to release here.
        /// </summary>
        public void Release()
        {
        }

        /// <summary>
        /// Release command handle when disposing.
        /// </summary>
        /// <param name="disposing">
        /// True if calling for disposing (not possible from a finalizer)
        /// or false if calling from a finalizer.
        /// </param>
        [HandleProcessCorruptedStateExceptionsAttribute]
        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)]bool disposing)
        {
            // The command handle is released only on the disposing path.
            if (disposing)
            {
                ((IDisposable)(this._command)).Dispose();
            }

            return;
        }

        /// <summary>
        /// Dispose of command.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
            return;
        }
    }

    /// <summary>
    /// Database object.
    /// </summary>
    public partial class Database : IDisposable
    {
        /// <summary>
        /// Reference to elements of callback structure to prevent GC.
        /// </summary>
        private Wrappers.Callback _callback;

        /// <summary>
        /// C# handle wrapping C ap_database.
        /// </summary>
        private readonly Handles.Handle _database;

        /// <summary>
        /// Lock to read properties.
        /// </summary>
        private object _propertiesSync;

        /// <summary>
        /// ValueSet holding properties.
        /// </summary>
        private ValueSet _properties;

        /// <summary>
        /// Can child databases be deleted from within database?
        /// </summary>
        private const int OptsDatabaseDelete = 1;

        /// <summary>
        /// Can child databases be inserted into database?
        /// </summary>
        private const int OptsDatabaseInsert = 2;

        /// <summary>
        /// Can database structure be redesigned?
        /// </summary>
        private const int OptsDatabaseDesign = 4;

        /// <summary>
        /// Can child databases be renamed from within database?
        /// </summary>
        private const int OptsDatabaseRename = 8;

        /// <summary>
        /// True if command scripts in database can be run.
        /// </summary>
        private const int OptsDatabaseRun = 16;

        /// <summary>
        /// Name for value with source name for child database, if any.
        /// </summary>
        private const string MetaSource = "Source";

        /// <summary>
        /// Value name for database connection.
        /// </summary>
        private const string NameValueConnection = "connection";

        /// <summary>
        /// Value name for database technology.
        /// </summary>
        private const string NameValueTechnology = "technology";

        /// <summary>
        /// Value name for database technology.
        /// </summary>
        private const string NameValueTechnologyResolved = "technologyresolved";

        /// <summary>
        /// Check migrate command.
        /// </summary>
        private const string ActionCheckMigrate = "ActionCheckMigrate";

        /// <summary>
        /// Check update migrate needed query.
        /// </summary>
        private const string ActionCheckMigrateNeeded = "ActionCheckMigrateNeeded";

        /// <summary>
        /// Check read only db query.
        /// </summary>
        private const string ActionCheckReadOnly = "ActionCheckReadOnly";

        /// <summary>
        /// Check refresh command support.
        /// </summary>
        private const string ActionCheckRefresh = "ActionCheckRefresh";

        /// <summary>
        /// Check save command.
        /// </summary>
        private const string ActionCheckSave = "ActionCheckSave";

        /// <summary>
        /// Check save-as needed query.
        /// </summary>
        private const string ActionCheckSaveAsNeeded = "ActionCheckSaveAsNeeded";

        /// <summary>
        /// Check save compact command.
        /// </summary>
        private const string ActionCheckSaveCompact = "ActionCheckSaveCompact";

        /// <summary>
        /// Check save compact needed query.
        /// </summary>
        private const string ActionCheckSaveCompactNeeded = "ActionCheckSaveCompactNeeded";

        /// <summary>
        /// Check save needed query.
        /// </summary>
        private const string ActionCheckSaveNeeded = "ActionCheckSaveNeeded";

        /// <summary>
        /// Migrate command.
        /// </summary>
        private const string ActionMigrate = "ActionMigrate";

        /// <summary>
        /// Network refresh command.
        /// </summary>
        private const string ActionRefresh = "ActionRefresh";

        /// <summary>
        /// Save command.
        /// </summary>
        private const string ActionSave = "ActionSave";

        /// <summary>
        /// Save compact command.
        /// </summary>
        private const string ActionSaveCompact = "ActionSaveCompact";

        /// <summary>
        /// Can child databases be deleted from within database?
        /// </summary>
        public bool CanDelete
        {
            // Same one-byte bool marshaling as the Table getters; new bool members here need the
            // same attribute.
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Only bit 0 decides child delete. Options 6 report no delete even though insert
                // and design are allowed.
                return ((this.GetOpts() & OptsDatabaseDelete) != 0);
            }
        }

        /// <summary>
        /// Can database structure be redesigned?
        /// </summary>
        public bool CanDesign
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Database puts design at bit 2 (value 4), while Table puts it at bit 3 (value 8).
                // Shift counts must not be copied between the two classes. With options 6 (2 + 4),
                // 6 >> 2 is 1, so design is allowed.
                return (((this.GetOpts() >> 2) & OptsDatabaseDelete) != 0);
            }
        }

        /// <summary>
        /// Can child databases be inserted into database?
        /// </summary>
        public bool CanInsert
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // The literal 1 is the same mask the sibling getters write as OptsDatabaseDelete.
                // With options 6, 6 >> 1 is 3 and 3 & 1 is 1, so insert is allowed. With options 5
                // the result is 0.
                return (((this.GetOpts() >> 1) & 1) != 0);
            }
        }

        /// <summary>
        /// Is migration of database supported?
        /// </summary>
        public bool CanMigrate
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Each read sends a fresh control check to the engine. This getter holds no value
                // of its own, so consecutive reads can differ as the database changes.
                return this.ControlCheck(ActionCheckMigrate);
            }
        }

        /// <summary>
        /// Is refresh of database supported?
        /// </summary>
        public bool CanRefresh
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Refresh support comes from a control check, like CanMigrate, and not from an
                // options bit.
                return this.ControlCheck(ActionCheckRefresh);
            }
        }

        /// <summary>
        /// Can child databases be renamed from within database?
        /// </summary>
        public bool CanRename
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // For the database the rename bit has value 8, one position lower than in Table.
                // With options 9 (1 + 8), 9 >> 3 is 1, so rename is allowed.
                return (((this.GetOpts() >> 3) & OptsDatabaseDelete) != 0);
            }
        }

        /// <summary>
        /// True if command scripts in database can be run.
        /// </summary>
        public bool CanRun
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // The run bit has value 16. With options 16, 16 >> 4 is 1, so scripts can run.
                // With options 15 the result is 0 and running is refused.
                return (((this.GetOpts() >> 4) & OptsDatabaseDelete) != 0);
            }
        }

        /// <summary>
        /// Is save of database supported?
        /// </summary>
        public bool CanSave
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Save support is a control check, separate from IsSaveNeeded, which reports
                // whether there is anything to save.
                return this.ControlCheck(ActionCheckSave);
            }
        }

        /// <summary>
        /// Is compact or retain-space-saving save command supported?
        /// </summary>
        public bool CanSaveCompact
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckSaveCompact);
            }
        }

        /// <summary>
        /// Source or connection for master database.
        /// </summary>
        public string Connection
        {
            get
            {
                return this.GetPropertyDatabase(NameValueConnection);
            }
        }

        /// <summary>
        /// Is update migrate needed?
        /// </summary>
        public bool IsMigrateNeeded
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Reports need, not support. CanMigrate answers whether Migrate is supported at
                // all.
                return this.ControlCheck(ActionCheckMigrateNeeded);
            }
        }

        /// <summary>
        /// Is database read only?
        /// </summary>
        public bool IsReadOnly
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Read-only state is queried from the engine on every read and is not derived from
                // the options bits.
                return this.ControlCheck(ActionCheckReadOnly);
            }
        }

        /// <summary>
        /// Is compact save as command needed?
        /// </summary>
        public bool IsSaveAsNeeded
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckSaveAsNeeded);
            }
        }

        /// <summary>
        /// Is save needed?
        /// </summary>
        public bool IsSaveNeeded
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                // Each read checks again. A true result can turn false after Save.
                return this.ControlCheck(ActionCheckSaveNeeded);
            }
        }

        /// <summary>
        /// Is retain-space-saving save command compact save needed?
        /// </summary>
        public bool IsSaveCompactNeeded
        {
            [return: MarshalAsAttribute(UnmanagedType.U1)]
            get
            {
                return this.ControlCheck(ActionCheckSaveCompactNeeded);
            }
        }

        /// <summary>
        /// Get technology used in the database, if any.
        /// </summary>
        public string Technology
        {
            get
            {
                return this.GetPropertyDatabase(NameValueTechnology);
            }
        }

        /// <summary>
        /// Get resolve technology used in the database, if any.
        /// </summary>
        public string TechnologyResolved
        {
            get
            {
                return this.GetPropertyDatabase(NameValueTechnologyResolved);
            }
        }

        /// <summary>
        /// Create or design a table.
        /// </summary>
        /// <param name="name">
        /// Table name. Must not already exist.
        /// </param>
        /// <param name="schema">
        /// Schema for table design.
        /// </param>
        /// <param name="properties">
        /// Additional properties for create or design.
        /// </param>
        public void Design(string name, object schema, [OptionalAttribute] object properties)
        {
            this.DesignCore(name, schema as Schema, properties as PropertySet);
        }

        /// <summary>
        /// Create or design a table.
        /// </summary>
        /// <param name="name">
        /// Table name. Must not already exist.
        /// </param>
        /// <param name="schema">
        /// Schema for table design.
        /// </param>
        /// <param name="properties">
        /// Additional properties for create or design.
        /// </param>
        [ComVisibleAttribute(false)]
        public void Design(string name, Schema schema, PropertySet properties)
        {
            this.DesignCore(name, schema, properties);
        }

        /// <summary>
        /// Create or design a table.
        /// </summary>
        /// <param name="name">
        /// Table name. Must not already exist.
        /// </param>
        /// <param name="schema">
        /// Schema for table design.
        /// </param>
        [ComVisibleAttribute(false)]
        public void Design(string name, Schema schema)
        {
            this.DesignCore(name, schema, null);
        }

        /// <summary>
        /// Export file from database.
        /// </summary>
        /// <param name="name">
        /// Name of table or object to export.
        /// </param>
        /// <param name="path">
        /// Path to file as native path.
        /// </param>
        public void ExportFile(string name, string path)
        {
            PropertySet properties = new PropertySet(this._callback);
            // The export request is a property set with one entry, Source, holding the file path.
            // It is passed as JSON. The third argument, 3, is the same one GetProperty and
            // SetProperty pass when they store a property.
            properties.SetPropertyCore(MetaSource, path, 3);
            string pathProject = "";
            // The property set is serialized before Export is called and is not used afterwards.
            // Later changes to it would not reach the export.
            string json = properties.ToJson();
            // This is the same lookup that GetTechnologyForFile returns, called with mayOpen
            // false. By that method's contract, the result comes from the file name without
            // opening the file. The lookup result goes to Export as its second argument; the path
            // itself travels only inside the JSON.
            pathProject = Module1.agk(path, false);
            this.Export(name, pathProject, json);
            GC.KeepAlive(this);
            return;
        }

        /// <summary>
        /// Get named child database.
        /// </summary>
        /// <param name="name">
        /// Name of child database.
        /// </param>
        /// <param name="connect">
        /// Whether to defer connection to child, if possible.
        /// </param>
        /// <param name="forceDiscover">
        /// If true, always rediscover contents. Otherwise return
        /// cached database with contents found at database creation.
        /// </param>
        /// <returns>
        /// Null or valid child database.
        /// </returns>
        public Database GetChild(string name, [OptionalAttribute] object connect, [OptionalAttribute] object forceDiscover)
        {
            // Both optional flags go through the same conversion. An omitted COM argument arrives
            // as a Missing value and is handled by that conversion, not by the cast used
            // elsewhere.
            byte forceDiscoverFlag = (Module1.GetArgumentBool(forceDiscover, true) ? (byte)1 : (byte)0);
            byte connectFlag = (Module1.GetArgumentBool(connect, true) ? (byte)1 : (byte)0);
            // The byte flags are compared with zero, so only 0 and 1 values become booleans here.
            Database ret = this.GetChildCore(name, connectFlag != 0, forceDiscoverFlag != 0);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Get named child database.
        /// </summary>
        /// <param name="name">
        /// Name of child database.
        /// </param>
        /// <param name="connect">
        /// Whether to defer connection to child, if possible.
        /// </param>
        /// <returns>
        /// Null or valid child database.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Database GetChild(string name, [MarshalAsAttribute(UnmanagedType.U1)] bool connect, [MarshalAsAttribute(UnmanagedType.U1)] bool forceDiscover)
        {
            return this.GetChildCore(name, connect, forceDiscover);
        }

        /// <summary>
        /// Get named child database.
        /// </summary>
        /// <param name="name">
        /// Name of child database.
        /// </param>
        /// <returns>
        /// Null or valid child database.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Database GetChild(string name)
        {
            // The name-only overload passes true for forceDiscover, so it always rediscovers
            // contents instead of returning the cached child.
            return this.GetChildCore(name, true, true);
        }

        /// <summary>
        /// Get named property for database or internal object within
        /// database list.
        /// </summary>
        /// <param name="name">
        /// Name of the object within the database.
        /// </param>
        /// <param name="prop">
        /// Property name.
        /// </param>
        /// <returns>
        /// Non-null value of string """" if no such property.
        /// </returns>
        public string GetProperty(string name, string prop)
        {
            PropertySet properties = new PropertySet(this._callback);
            // The request names the wanted property with an empty value. GetPropertiesCore returns
            // the set that holds the value found.
            properties.SetPropertyCore(prop, "", 3);
            // The local now refers to the returned set. If that set comes back null, the next line
            // throws NullReferenceException.
            properties = this.GetPropertiesCore(name, properties);
            string ret = properties.GetProperty(prop);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Get property values for database or an internal object
        /// within the database.
        /// </summary>
        /// <param name="name">
        /// Name of the object or empty string for the database.
        /// </param>
        /// <param name="properties">
        /// On entry, properties names for which to get values.
        /// On exit, properties names that match.
        /// </param>
        /// <returns>
        /// Updated properties object.
        /// </returns>
        public PropertySet GetProperties(string name, [OptionalAttribute] object properties)
        {
            // A missing or non-PropertySet argument becomes null. The name-only overload documents
            // null as a request for all properties.
            return this.GetPropertiesCore(name, properties as PropertySet);
        }

        /// <summary>
        /// Get property values for database or an internal object
        /// within the database.
        /// </summary>
        /// <param name="name">
        /// Name of the object or empty string for the database.
        /// </param>
        /// <param name="properties">
        /// On entry, properties names for which to get values.
        /// On exit, properties names that match.
        /// </param>
        /// <returns>
        /// Updated properties object.
        /// </returns>
        [ComVisibleAttribute(false)]
        public PropertySet GetProperties(string name, PropertySet properties)
        {
            return this.GetPropertiesCore(name, properties);
        }

        /// <summary>
        /// Get property values for database or an internal object
        /// within the database.
        /// </summary>
        /// <param name="name">
        /// Name of the object or empty string for the database.
        /// </param>
        /// <returns>
        /// All database properties
        /// </returns>
        [ComVisibleAttribute(false)]
        public PropertySet GetProperties(string name)
        {
            // null properties ask for every property of the named object.
            return this.GetPropertiesCore(name, null);
        }

        /// <summary>
        /// Insert an object into an open database, if supported.
        /// </summary>
        /// <param name="name">
        /// Default name for new object that shadows <code>MetaName</code>
        /// property.
        /// </param>
        /// <param name="type">
        /// Type of object to insert, such as <code>table</code>.
        /// </param>
        /// <param name="schema">
        /// Schema for object.
        /// </param>
        /// <param name="properties">
        /// Additional properties to write to the object.
        /// </param>
        /// <returns>
        /// Inserted name on success, possibly reverted. Otherwise null.
        /// </returns>
        public string Insert(string name, string type, [OptionalAttribute] object schema, [OptionalAttribute] object properties)
        {
            // schema and properties are cast separately. An omitted one arrives as null, as in the
            // shorter typed overloads.
            return this.InsertCore(name, type, schema as Schema, properties as PropertySet);
        }

        /// <summary>
        /// Insert an object into an open database, if supported.
        /// </summary>
        /// <param name="name">
        /// Default name for new object that shadows <code>MetaName</code>
        /// property.
        /// </param>
        /// <param name="type">
        /// Type of object to insert, such as <code>table</code>.
        /// </param>
        /// <param name="schema">
        /// Schema for object.
        /// </param>
        /// <param name="properties">
        /// Additional properties to write to the object.
        /// </param>
        /// <returns>
        /// Inserted name on success, possibly reverted. Otherwise null.
        /// </returns>
        [ComVisibleAttribute(false)]
        public string Insert(string name, string type, Schema schema, PropertySet properties)
        {
            return this.InsertCore(name, type, schema, properties);
        }

        /// <summary>
        /// Insert an object into an open database, if supported.
        /// </summary>
        /// <param name="name">
        /// Default name for new object that shadows <code>MetaName</code>
        /// property.
        /// </param>
        /// <param name="type">
        /// Type of object to insert, such as <code>table</code>.
        /// </param>
        /// <param name="schema">
        /// Schema for object.
        /// </param>
        /// <returns>
        /// Inserted name on success, possibly reverted. Otherwise null.
        /// </returns>
        [ComVisibleAttribute(false)]
        public string Insert(string name, string type, Schema schema)
        {
            return this.InsertCore(name, type, schema, null);
        }

        /// <summary>
        /// Insert an object into an open database, if supported.
        /// </summary>
        /// <param name="name">
        /// Default name for new object that shadows <code>MetaName</code>
        /// property.
        /// </param>
        /// <param name="type">
        /// Type of object to insert, such as <code>table</code>.
        /// </param>
        /// <returns>
        /// Inserted name on success, possibly reverted. Otherwise null.
        /// </returns>
        [ComVisibleAttribute(false)]
        public string Insert(string name, string type)
        {
            // Inserts with neither schema nor extra properties.
            return this.InsertCore(name, type, null, null);
        }

        /// <summary>
        /// Perform migration of database if supported.
        /// </summary>
        public void Migrate()
        {
            // Nothing here checks CanMigrate or IsMigrateNeeded first. Callers that must avoid
            // unsupported actions read those properties before calling.
            this.ControlBlank(ActionMigrate);
            return;
        }

        /// <summary>
        /// Perform refresh of all contents of database including network
        /// refresh if supported.
        /// </summary>
        public void Refresh()
        {
            // As with Migrate, there is no support check before the refresh is issued; CanRefresh
            // is the check.
            this.ControlBlank(ActionRefresh);
            return;
        }

        /// <summary>
        /// Run SQL or other formula text on database. SQL select returns
        /// table instead of full memory load.
        /// </summary>
        /// <param name="text">
        /// Text to run. May run SQL "select" statement that returns table
        /// or may be embedded syntax that executes code.
        /// </param>
        /// <param name="values">
        /// Optional values for compile-time text.
        /// </param>
        /// <returns>
        /// Returned table or generated table and values or maybe null.
        /// </returns>
        public Table Run(string text, [OptionalAttribute] object values)
        {
            // An omitted or non-ValueSet values argument becomes null, the same as Run(text).
            return this.RunCore(text, values as ValueSet);
        }

        /// <summary>
        /// Run SQL or other formula text on database. SQL select returns
        /// table instead of full memory load.
        /// </summary>
        /// <param name="text">
        /// Text to run. May run SQL "select" statement that returns table
        /// or may be embedded syntax that executes code.
        /// </param>
        /// <param name="values">
        /// Optional values for compile-time text.
        /// </param>
        /// <returns>
        /// Returned table or generated table and values or maybe null.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Table Run(string text, ValueSet values)
        {
            return this.RunCore(text, values);
        }

        /// <summary>
        /// Run SQL or other formula text on database. SQL select returns
        /// table instead of full memory load.
        /// </summary>
        /// <param name="text">
        /// Text to run. May run SQL "select" statement that returns table
        /// or may be embedded syntax that executes code.
        /// </param>
        [ComVisibleAttribute(false)]
        public Table Run(string text)
        {
            // Runs the text with no compile-time values.
            return this.RunCore(text, null);
        }

        /// <summary>
        /// Compile SQL in database to object.
        /// </summary>
        /// <param name="text">
        /// Text to compile.
        /// </param>
        /// <param name="values">
        /// Optional values for compile time.
        /// </param>
        /// <returns>
        /// Command holding object or null.
        /// </returns>
        public Command RunCompile(string text, [OptionalAttribute] object values)
        {
            // An omitted or non-ValueSet argument becomes null, the same as RunCompile(text).
            return this.RunCompileCore(text, values as ValueSet);
        }

        /// <summary>
        /// Compile SQL in database to object.
        /// </summary>
        /// <param name="text">
        /// Text to compile.
        /// </param>
        /// <param name="values">
        /// Optional values for compile time.
        /// </param>
        /// <returns>
        /// Command holding object or null.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Command RunCompile(string text, ValueSet values)
        {
            return this.RunCompileCore(text, values);
        }

        /// <summary>
        /// Compile SQL in database to object.
        /// </summary>
        /// <param name="text">
        /// Text to compile.
        /// </param>
        /// <returns>
        /// Command holding object or null.
        /// </returns>
        [ComVisibleAttribute(false)]
        public Command RunCompile(string text)
        {
            return this.RunCompileCore(text, null);
        }

        /// <summary>
        /// Execute SAVE command. Will fail if objects in database
        /// operating in memory flat database do not allow simple save. For example, flat file databases that contain embedded
        /// raster or 3D mesh data cannot save to NAMECAP types, which have no room for
        /// such items.
        /// </summary>
        /// <param name="path">
        /// Optional file to use to save database. If not specified, full file name for previously
        /// saved database will be used. Any SQL settings like COMPRESSED will carry forward
        /// to subsequent saves. FLAT or COMPACT settings are ignored. The SAVE command is used to save data in a flat file database (like a file geodatabase). Typically the process is to OPEN an existing flat file database in READWRITE mode, execute SQL on the resulting
        /// database as normal, and then call SAVE or SAVECOMPACT to save changes.
        /// </param>
        public void Save([OptionalAttribute] object path)
        {
            // A non-string path becomes null through the cast, and so does an omitted one. Null
            // selects the previously saved file, as Save() does.
            this.ControlSave(ActionSave, path as string);
            return;
        }

        /// <summary>
        /// Execute SAVE command. Will fail if objects in database
        /// operating in memory flat database does not allow simple save. For example, flat file databases that contain embedded
        /// raster or 3D mesh data cannot save to NAMECAP types, which have no room for
        /// such items.
        /// </summary>
        /// <param name="path">
        /// Optional file to use to save database. If not specified, full file name for previously
        /// saved database will be used. Any SQL settings like COMPRESSED will carry forward
        /// to subsequent saves. FLAT or COMPACT settings are ignored. The SAVE command is used to save data in a flat file database (like a file geodatabase). Typically the process is to OPEN an existing flat file database in READWRITE mode, execute SQL on the resulting
        /// database as normal, and then call SAVE or SAVECOMPACT to save changes.
        /// </param>
        [ComVisibleAttribute(false)]
        public void Save(string path)
        {
            this.ControlSave(ActionSave, path);
            return;
        }

        /// <summary>
        /// Execute SAVE command. Will fail if objects in database
        /// operating in memory flat database does not allow simple save. For example, flat file databases that contain embedded
        /// raster or 3D mesh data cannot save to NAMECAP types, which have no room for
        /// such items.
        /// </summary>
        [ComVisibleAttribute(false)]
        public void Save()
        {
            // A null path reuses the previously saved file name.
            this.ControlSave(ActionSave, null);
            return;
        }

        /// <summary>
        /// Execute SAVE COMPACT command. Same as SAVE except will save tables
        /// as flat all data compacted in redundancy removed.
        /// </summary>
        /// <param name="path">
        /// Optional file to use to save database. If not specified, full file name for previously
        /// saved database will be used. Any SQL settings like COMPRESSED will carry forward
        /// to subsequent saves. FLAT or COMPACT settings are ignored. The SAVECOMPACT command is used to save data in a flat file database (like a file geodatabase). Typically the process is to OPEN an existing flat file database in READWRITE mode, execute SQL on the resulting
        /// database as normal, and then call SAVE or SAVECOMPACT to save changes.
        /// </param>
        public void SaveCompact([OptionalAttribute] object path)
        {
            // Same path rule as Save: any non-string argument is treated as omitted.
            this.ControlSave(ActionSaveCompact, path as string);
            return;
        }

        /// <summary>
        /// Execute SAVE COMPACT command. Same as SAVE except will save tables
        /// as flat all data compacted in redundancy removed.
        /// </summary>
        /// <param name="path">
        /// Optional file to use to save database. If not specified, full file name for previously
        /// saved database will be used. Any SQL settings like COMPRESSED will carry forward
        /// to subsequent saves. FLAT or COMPACT settings are ignored. The SAVECOMPACT command is used to save data in a flat file database (like a file geodatabase). Typically the process is to OPEN an existing flat file database in READWRITE mode, execute SQL on the resulting
        /// database as normal, and then call SAVE or SAVECOMPACT to save changes.
        /// </param>
        [ComVisibleAttribute(false)]
        public void SaveCompact(string path)
        {
            this.ControlSave(ActionSaveCompact, path);
            return;
        }

        /// <summary>
        /// Execute SAVE COMPACT command. Same as SAVE except will save tables
        /// as flat all data compacted in redundancy removed.
        /// </summary>
        [ComVisibleAttribute(false)]
        public void SaveCompact()
        {
            // A null path reuses the previously saved file name.
            this.ControlSave(ActionSaveCompact, null);
            return;
        }

        /// <summary>
        /// Set value of named property for database, if supported.
        /// </summary>
        /// <param name="name">
        /// Name of the object or empty string for the database.
        /// </param>
        /// <param name="prop">
        /// Property name.
        /// </param>
        /// <param name="value">
        /// Value of property.
        /// </param>
        public void SetProperty(string name, string prop, string value)
        {
            PropertySet properties = new PropertySet(this._callback);
            // A one-entry set carries the value. The same third argument, 3, is used by
            // GetProperty and ExportFile.
            properties.SetPropertyCore(prop, value, 3);
            this.SetPropertiesCore(name, properties);
        }

        /// <summary>
        /// Set value or property of database or one of its internal components.
        /// </summary>
        /// <param name="name">
        /// Name of the object or empty string for the database.
        /// </param>
        /// <param name="properties">
        /// Propery values to set for object.
        /// </param>
        public void SetProperties(string name, object properties)
        {
            // A non-PropertySet argument reaches SetPropertiesCore as null.
            this.SetPropertiesCore(name, properties as PropertySet);
        }

        /// <summary>
        /// Set value or property of database or one of its internal components.
        /// </summary>
        /// <param name="name">
        /// Name of the object or empty string for the database.
        /// </param>
        /// <param name="properties">
        /// Propery values to set for object.
        /// </param>
        [ComVisibleAttribute(false)]
        public void SetProperties(string name, PropertySet properties)
        {
            this.SetPropertiesCore(name, properties);
        }

        /// <summary>
        /// Called on release of database; nothing to release here.
        /// </summary>
        public void Release()
        {
        }

        /// <summary>
        /// Release database handle when disposing.
        /// </summary>
        /// <param name="disposing">
        /// True if calling for disposing (not possible from a finalizer)
        /// or false if calling from a finalizer.
        /// </param>
        [HandleProcessCorruptedStateExceptionsAttribute]
        protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)]bool disposing)
        {
            // The database handle is released only on the disposing path.
            if (disposing)
            {
                ((IDisposable)(this._database)).Dispose();
            }

            return;
        }

        /// <summary>
        /// Dispose of database.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
            return;
        }
    }

    /// <summary>
    /// Application functions.
    /// </summary>
    public partial class Application
    {
        /// <summary>
        /// Reference to elements of callback structure to prevent GC.
        /// </summary>
        private Wrappers.Callback _callback;

        /// <summary>
        /// Set internal callback structure.
        /// </summary>
        /// <param name="callback">
        /// Callback wrapper.
        /// </param>
        internal Application(Wrappers.Callback callback)
        {
            // Every database, builder, schema, converter and set created below is given this same
            // callback object.
            this._callback = callback;
            return;
        }

        /// <summary>
        /// Create database.
        /// </summary>
        /// <param name="technology">
        /// Technology name or <code>null</code> if parameter unused. Database of specified technology will be created.
        /// </param>
        /// <param name="connection">
        /// Connection string or <code>null</code> to open database using default technology.
        /// For names of SQL databases, clients should append "." to the name to serve as a namespace qualifier.
        /// </param>
        /// <param name="forceDiscover">
        /// If true, always rediscover contents. Otherwise return cached version of database if found.
        /// </param>
        /// <returns>
        /// A database object if successful. Otherwise <code>null</code>
        /// </returns>
        public Database CreateDatabase([OptionalAttribute] object technology, [OptionalAttribute] object connection, [OptionalAttribute] object forceDiscover)
        {
            // Each optional argument goes through its own conversion. The technology and
            // connection strings supplied to these conversions are the same ones the parameterless
            // overload passes directly.
            byte forceDiscoverFlag = (Module1.GetArgumentBool(forceDiscover, true) ? (byte)1 : (byte)0);
            string connectionText = Module1.GetArgumentString(connection, "");
            string technologyText = Module1.GetArgumentString(technology, "callaren");
            Database ret = this.CreateDatabaseCore(technologyText, connectionText, forceDiscoverFlag != 0);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Create database.
        /// </summary>
        /// <returns>
        /// A database object if successful. Otherwise <code>null</code>
        /// </returns>
        [ComVisibleAttribute(false)]
        public Database CreateDatabase(string technology, string connection, [MarshalAsAttribute(UnmanagedType.U1)] bool forceDiscover)
        {
            // Strings are passed as given, null included, with no conversion or fallback value.
            return this.CreateDatabaseCore(technology, connection, forceDiscover);
        }

        /// <summary>
        /// Create database.
        /// </summary>
        /// <returns>
        /// A database object if successful. Otherwise <code>null</code>
        /// </returns>
        [ComVisibleAttribute(false)]
        public Database CreateDatabase()
        {
            // forceDiscover true means this overload never returns a cached database.
            return this.CreateDatabaseCore("callaren", "", true);
        }

        /// <summary>
        /// Create new geometry builder.
        /// </summary>
        /// <returns>
        /// Geom builder.
        /// </returns>
        public GeomBuilder CreateGeomBuilder()
        {
            return new GeomBuilder(this._callback);
        }

        /// <summary>
        /// Create new tile builder.
        /// </summary>
        /// <returns>
        /// Tile builder.
        /// </returns>
        public TileBuilder CreateTileBuilder()
        {
            return new TileBuilder(this._callback);
        }

        /// <summary>
        /// Create new schema.
        /// </summary>
        /// <returns>
        /// Schema instance.
        /// </returns>
        public Schema CreateSchema()
        {
            return new Schema(this._callback);
        }

        /// <summary>
        /// Create new type converter.
        /// </summary>
        /// <returns>
        /// Type converter.
        /// </returns>
        public TypeConverter CreateTypeConverter()
        {
            return new TypeConverter(this._callback);
        }

        /// <summary>
        /// Create new CLR point object of one of several types.
        /// </summary>
        /// <param name="x">
        /// X coordinate.
        /// </param>
        /// <param name="y">
        /// Y coordinate.
        /// </param>
        /// <typeparam name="T">
        /// Type of point to create, which may be
        /// <code>byte</code>,
        /// <code>float</code>,
        /// <code>int</code>,
        /// <code>long</code>,
        /// <see cref="System.Drawing.Point"/>,
        /// <see cref="System.Drawing.PointF"/>, or
        /// <code>double</code>./>.
        /// </typeparam>
        /// <returns>
        /// New point.
        /// </returns>
        public Point<T> CreatePoint<T>(T x, T y)
        {
            // The method adds no check on T. The type list in the documentation is not enforced
            // here.
            Point<T> point = new Callaren.Point<T>(x, y);
            Point<T> ret = point;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Create new CLR object point wrapper object.
        /// </summary>
        /// <param name="x">
        /// X coordinate.
        /// </param>
        /// <param name="y">
        /// Y coordinate.
        /// </param>
        /// <returns>
        /// New point.
        /// </returns>
        public PointWrapper CreatePointObj([OptionalAttribute] object x, [OptionalAttribute] object y)
        {
            // Each coordinate is converted from object separately, with the same second argument,
            // so an omitted x and an omitted y are handled alike.
            PointWrapper ret = new PointWrapper(Module1.GetArgumentDouble(x, 0), Module1.GetArgumentDouble(y, 0));
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Create new CLR point object of one of several types.
        /// </summary>
        /// <param name="x">
        /// X coordinate.
        /// </param>
        /// <param name="y">
        /// Y coordinate.
        /// </param>
        /// <param name="z">
        /// Z coordinate.
        /// </param>
        /// <typeparam name="T">
        /// Type of point to create, which may be
        /// <code>byte</code>,
        /// <code>float</code>,
        /// <code>int</code>,
        /// <code>long</code>,
        /// <see cref="System.Drawing.Point"/>,
        /// <see cref="System.Drawing.PointF"/>, or
        /// <code>double</code>./>.
        /// </typeparam>
        /// <returns>
        /// New point.
        /// </returns>
        public Point3<T> CreatePoint3<T>(T x, T y, T z)
        {
            Point3<T> point = new Callaren.Point3<T>(x, y, z);
            Point3<T> ret = point;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Create new CLR 3D point object wrapper object.
        /// </summary>
        /// <param name="x">
        /// X coordinate.
        /// </param>
        /// <param name="y">
        /// Y coordinate.
        /// </param>
        /// <param name="z">
        /// Z coordinate.
        /// </param>
        /// <returns>
        /// New point.
        /// </returns>
        public Point3Wrapper CreatePoint3Obj([OptionalAttribute] object x, [OptionalAttribute] object y, [OptionalAttribute] object z)
        {
            // Same per-coordinate conversion as CreatePointObj, applied to z as well.
            Point3Wrapper ret = new Point3Wrapper(Module1.GetArgumentDouble(x, 0), Module1.GetArgumentDouble(y, 0), Module1.GetArgumentDouble(z, 0));
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Create new CLR point object of one of several types.
        /// </summary>
        /// <param name="x">
        /// X coordinate.
        /// </param>
        /// <param name="y">
        /// Y coordinate.
        /// </param>
        /// <param name="z">
        /// Z coordinate.
        /// </param>
        /// <param name="w">
        /// W coordinate.
        /// </param>
        /// <typeparam name="T">
        /// Type of point to create, which may be
        /// <code>byte</code>,
        /// <code>
        /// float</code>, <code>
        /// int</code>, <code>
        /// long</code>,
        /// <see cref="System.Drawing.Point"/>,
        /// <see cref="System.Drawing.PointF"/>, or
        /// <code>double</code>./>.
        /// </typeparam>
        /// <returns>
        /// New point.
        /// </returns>
        public Point4<T> CreatePoint4<T>(T x, T y, T z, T w)
        {
            Point4<T> point = new Callaren.Point4<T>(x, y, z, w);
            Point4<T> ret = point;
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Create new CLR 4D point object wrapper object.
        /// </summary>
        /// <param name="x">
        /// X coordinate.
        /// </param>
        /// <param name="y">
        /// Y coordinate.
        /// </param>
        /// <param name="z">
        /// Z coordinate.
        /// </param>
        /// <param name="w">
        /// W coordinate.
        /// </param>
        /// <returns>
        /// New point.
        /// </returns>
        public Point4Wrapper CreatePoint4Obj([OptionalAttribute] object x, [OptionalAttribute] object y, [OptionalAttribute] object z, [OptionalAttribute] object w)
        {
            // Same per-coordinate conversion, applied to all four values.
            Point4Wrapper ret = new Point4Wrapper(Module1.GetArgumentDouble(x, 0), Module1.GetArgumentDouble(y, 0), Module1.GetArgumentDouble(z, 0), Module1.GetArgumentDouble(w, 0));
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Create property set.
        /// </summary>
        /// <returns>
        /// Property set.
        /// </returns>
        public PropertySet CreatePropertySet()
        {
            return new PropertySet(this._callback);
        }

        /// <summary>
        /// Parse packed properties to create property set.
        /// </summary>
        /// <param name="packed">
        /// Packed properties.
        /// </param>
        /// <param name="strict">
        /// If true, fail if can't parse, otherwise treat value as string and add it.
        /// </param>
        /// <returns>
        /// Parsed properties.
        /// </returns>
        public PropertySet CreatePropertySetParse(string packed, [OptionalAttribute] object strict)
        {
            bool strictFlag = Module1.GetArgumentBool(strict, false);
            PropertySet ret = new PropertySet(this._callback);
            // If strict ends up false, a value that cannot be parsed is kept as a string instead
            // of failing the parse.
            ret.SetPropertiesParse(packed, strictFlag);
            GC.KeepAlive(this);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Parse packed properties to create property set.
        /// </summary>
        /// <param name="packed">
        /// Packed properties.
        /// </param>
        /// <param name="strict">
        /// If true, fail if can't parse, otherwise treat value as string and add it.
        /// </param>
        /// <returns>
        /// Parsed properties.
        /// </returns>
        [ComVisibleAttribute(false)]
        public PropertySet CreatePropertySetParse(string packed, [MarshalAsAttribute(UnmanagedType.U1)] bool strict)
        {
            PropertySet ret = new PropertySet(this._callback);
            ret.SetPropertiesParse(packed, strict);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Parse packed properties to create property set, leniently.
        /// </summary>
        /// <param name="packed">
        /// Packed properties.
        /// </param>
        /// <returns>
        /// Parsed properties.
        /// </returns>
        [ComVisibleAttribute(false)]
        public PropertySet CreatePropertySetParse(string packed)
        {
            PropertySet ret = new PropertySet(this._callback);
            // Parses leniently: a value that cannot be parsed is added as a string.
            ret.SetPropertiesParse(packed, false);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Parse packed properties to create property set.
        /// </summary>
        /// <param name="packed">
        /// Packed properties.
        /// </param>
        /// <returns>
        /// Parsed properties.
        /// </returns>
        internal PropertySet CreatePropertySetParseCore(string packed, [MarshalAsAttribute(UnmanagedType.U1)] bool strict)
        {
            // Same steps as the public typed overload, available to code inside this assembly.
            PropertySet ret = new PropertySet(this._callback);
            ret.SetPropertiesParse(packed, strict);
            GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Create value set.
        /// </summary>
        /// <returns>
        /// Empty value set.
        /// </returns>
        public ValueSet CreateValueSet()
        {
            return new ValueSet(this._callback);
        }

        /// <summary>
        /// Get technology name for given file, if any.
        /// </summary>
        /// <param name="file">
        /// File name.
        /// </param>
        /// <param name="mayOpen">
        /// True if file could open, otherwise make a lenient guess
        /// based on file extension. Can be slow if file is a network file.
        /// </param>
        /// <returns>
        /// Name of database module for file, which can be input to
        /// method <see cref="CreateDatabase(object,object,object)"/>, or
        /// null if no match.
        /// </returns>
        public string GetTechnologyForFile(string @file, [MarshalAsAttribute(UnmanagedType.U1)] bool mayOpen)
        {
            // With mayOpen true the file may be opened, which can be slow for network files.
            // ExportFile calls the same lookup with mayOpen false.
            string pathName = Module1.agk(@file, mayOpen);
            GC.KeepAlive(this);
            return pathName;
        }
    }
}
