/*
 * Holds an in-memory schema of named constraints, fields and indexes, and each index carries its
 * own ordered list of index fields. Schema owns three lists and hands out ConstraintSet, FieldSet
 * and IndexSet views built on those same list objects, so adds, deletes and Clear through Schema
 * show up at once in the views. Every Add overload funnels into a matching Core method that checks
 * the name against all three lists, converts the type to a raw integer and appends a new item.
 * Name lookups all go through FindItem, a linear scan that ignores case under the invariant
 * culture. Type and collation strings are stored as integers and converted back when read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections;
using Microsoft.Win32;

namespace Callaren
{
    public partial class Schema {
        /// <summary>
        /// Common shape for everything FindItem searches: it casts each list element to Item and
        /// compares only Name, so any list passed to FindItem must hold Item implementations.
        /// </summary>
        public interface Item {
            System.String Name { get; }
        }

        private Wrappers.Callback _callback;
        /// <summary>
        /// Backing lists; each is shared by reference with its matching set object made in the
        /// constructor, so replacing one of these fields with a new list would detach it from its
        /// view.
        /// </summary>
        private System.Collections.Generic.List<Constraint> _constraints;
        private ConstraintSet _constraintsSet;
        private System.Collections.Generic.List<Field> _fields;
        private FieldSet _fieldsSet;
        private System.Collections.Generic.List<Index> _indexes;
        private IndexSet _indexesSet;

        /// <summary>
        /// Returns the position of the first element whose Name matches ignoring case under the
        /// invariant culture, or -1. For example, with names "Id" and "Total", looking up "TOTAL"
        /// returns 1 and "Sum" returns -1.
        /// </summary>
        private static System.Int32 FindItem(System.Collections.IList items, System.String name) {
            System.Int32 count;
            System.Int32 j;
            count = items.Count;
            for (j = 0; j < count; ++j)
                if (System.String.Equals(((Item) items[j]).Name, name, System.StringComparison.InvariantCultureIgnoreCase))
                    return j;
            return -1;
        }

        /// <summary>
        /// Schema-wide uniqueness: a new name must be non-empty and unused by any constraint, field
        /// or index, so a field "Total" and an index "TOTAL" cannot both exist.
        /// </summary>
        private void CheckNewItem(System.String name) {
            if (System.String.IsNullOrEmpty(name))
                ThrowError(ErrorNameEmpty);
            if (Schema.FindItem(_constraints, name) >= 0 || Schema.FindItem(_fields, name) >= 0 || Schema.FindItem(_indexes, name) >= 0)
                ThrowError(ErrorNameDuplicate);
            // Keeps this instance reachable until the checks above have run.
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Per-list variant used by Index.AddField: the name only has to be unique within the given
        /// list, so an index field may reuse a name that exists elsewhere in the schema.
        /// </summary>
        private static void CheckNewItem(IList items, System.String name) {
            if (System.String.IsNullOrEmpty(name))
                ThrowError(ErrorNameEmpty);
            if (Schema.FindItem(items, name) >= 0)
                ThrowError(ErrorNameDuplicate);
        }

        /// <summary>
        /// The sets are built on the very lists stored in the fields, which makes them live views
        /// rather than snapshots.
        /// </summary>
        internal Schema(Wrappers.Callback callback) {
            _callback = callback;
            _constraints = new System.Collections.Generic.List<Constraint>();
            _fields = new System.Collections.Generic.List<Field>();
            _indexes = new System.Collections.Generic.List<Index>();
            _constraintsSet = new ConstraintSet(_constraints);
            _fieldsSet = new FieldSet(_fields);
            _indexesSet = new IndexSet(_indexes);
        }

        public ConstraintSet Constraints {
            get {
                return _constraintsSet;
            }
        }

        public FieldSet Fields {
            get {
                return _fieldsSet;
            }
        }

        public IndexSet Indexes {
            get {
                return _indexesSet;
            }
        }

        /// <summary>
        /// Hidden from COM with ComVisible(false), which leaves the object-typed overload below as
        /// the one COM sees.
        /// </summary>
        [ComVisible(false)]
        public void AddConstraint(System.String name, System.String expression) {
            AddConstraintCore(name, expression, "");
        }

        /// <summary>
        /// COM-facing overload: expressionContext arrives as object. Any value that is not a string
        /// becomes null through as, and AddConstraintCore then turns it into an empty string. This
        /// includes whatever is passed when the argument is omitted.
        /// </summary>
        public void AddConstraint(System.String name, System.String expression, [Optional] System.Object expressionContext) {
            AddConstraintCore(name, expression, expressionContext as System.String);
        }

        [ComVisible(false)]
        public void AddConstraint(System.String name, System.String expression, System.String expressionContext) {
            AddConstraintCore(name, expression, expressionContext);
        }

        /// <summary>
        /// Only the name is validated and only the context is normalised; the expression is stored
        /// as given. Because null context becomes "", a new constraint never has a null
        /// ExpressionContext.
        /// </summary>
        internal void AddConstraintCore(System.String name, System.String expression, System.String expressionContext) {
            CheckNewItem(name);
            if (expressionContext == null)
                expressionContext = "";
            _constraints.Add(new Constraint(name, expression, expressionContext));
        }

        [ComVisible(false)]
        public void AddField(System.String name, System.Type type) {
            System.String nullOrEmpty;
            System.String typeStr;
            System.Int32 typeRaw;
            // A plain field is stored as a computed field whose expression and context are both
            // the empty string.
            nullOrEmpty = "";
            typeStr = nullOrEmpty;
            typeRaw = TypeClrToRaw(type);
            AddFieldCore(name, typeRaw, typeStr, nullOrEmpty);
            GC.KeepAlive(this);
        }

        public void AddField(System.String name, System.String type) {
            System.String nullOrEmpty;
            System.String typeStr;
            System.Int32 typeRaw;
            nullOrEmpty = "";
            typeStr = nullOrEmpty;
            // The type string becomes a raw integer here; AddFieldCore passes a negative result to
            // ThrowError with ErrorTypeUnsupported.
            typeRaw = FieldTypeFromString(type, true);
            AddFieldCore(name, typeRaw, typeStr, nullOrEmpty);
            GC.KeepAlive(this);
        }

        [ComVisible(false)]
        public void AddFieldComputed(System.String name, System.Type type, System.String expression, System.String expressionContext) {
            // Expression and context pass through unchanged; AddFieldCore replaces a null context
            // with "".
            AddFieldCore(name, TypeClrToRaw(type), expression, expressionContext);
            GC.KeepAlive(this);
        }

        [ComVisible(false)]
        public void AddFieldComputed(System.String name, System.Type type, System.String expression) {
            System.String nullOrEmpty;
            System.Int32 typeRaw;
            nullOrEmpty = "";
            typeRaw = TypeClrToRaw(type);
            AddFieldCore(name, typeRaw, expression, nullOrEmpty);
            GC.KeepAlive(this);
        }

        public void AddFieldComputed(System.String name, System.String type, System.String expression, [Optional] System.Object expressionContext) {
            System.String contextRaw;
            System.Int32 typeRaw;
            // Any non-string context, including the value passed when the argument is omitted,
            // becomes null here and then "" in AddFieldCore.
            contextRaw = expressionContext as System.String;
            typeRaw = FieldTypeFromString(type, true);
            AddFieldCore(name, typeRaw, expression, contextRaw);
            GC.KeepAlive(this);
        }

        [ComVisible(false)]
        public void AddFieldComputed(System.String name, System.String type, System.String expression, System.String expressionContext) {
            AddFieldCore(name, FieldTypeFromString(type, true), expression, expressionContext);
            GC.KeepAlive(this);
        }

        [ComVisible(false)]
        public void AddFieldComputed(System.String name, System.String type, System.String expression) {
            System.String nullOrEmpty;
            System.Int32 typeRaw;
            nullOrEmpty = "";
            typeRaw = FieldTypeFromString(type, true);
            AddFieldCore(name, typeRaw, expression, nullOrEmpty);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The name is checked before the type, so a call with both a bad name and a bad type
        /// reports the name error. Only non-negative raw types are accepted, and the expression may
        /// be null and is stored as is.
        /// </summary>
        internal void AddFieldCore(System.String name, System.Int32 type, System.String expression, System.String expressionContext) {
            CheckNewItem(name);
            if (type < 0)
                ThrowError(ErrorTypeUnsupported);
            if (expressionContext == null)
                expressionContext = "";
            _fields.Add(new Field(name, expression, expressionContext, type));
            GC.KeepAlive(this);
        }

        /// <summary>
        /// COM-facing overload: ObjectToStringArray turns the optional fields object into a string
        /// array and the type string becomes its raw value, then both go to AddIndexCore.
        /// </summary>
        public void AddIndex(System.String name, System.String type, [Optional] System.Object fields) {
            System.String[] array;
            System.Int32 typeRaw;
            array = ObjectToStringArray(fields);
            typeRaw = IndexTypeFromString(type, true);
            AddIndexCore(name, typeRaw, array);
            GC.KeepAlive(this);
        }

        [ComVisible(false)]
        public void AddIndex(System.String name, System.String type, System.String[] fields) {
            AddIndexCore(name, IndexTypeFromString(type, true), fields);
            GC.KeepAlive(this);
        }

        [ComVisible(false)]
        public void AddIndex(System.String name, System.String type) {
            AddIndexCore(name, IndexTypeFromString(type, true), null);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The Index is built and filled before it is appended, so it reaches _indexes only after
        /// every field name has passed Index.AddField's per-index check. A null array gives an
        /// index with no fields. Because that check ignores case, an array of "A" and "a" is
        /// refused at the second entry.
        /// </summary>
        internal void AddIndexCore(System.String name, System.Int32 type, System.String[] fields) {
            System.Int32 count;
            System.Int32 j;
            CheckNewItem(name);
            if (type < 0)
                ThrowError(ErrorTypeUnsupported);
            Schema.Index index = new Schema.Index(name, type);
            if (fields != null) {
                count = fields.Length;
                for (j = 0; j < count; ++j)
                    index.AddField(fields[j]);
            }
            _indexes.Add(index);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Empties the lists in place, so the Constraints, Fields and Indexes views stay attached
        /// and report Count 0.
        /// </summary>
        public void Clear() {
            _constraints.Clear();
            _fields.Clear();
            _indexes.Clear();
        }

        /// <summary>
        /// FindItem returns -1 for an unknown name, and List.RemoveAt(-1) throws
        /// ArgumentOutOfRangeException. Deleting a missing name therefore raises that exception;
        /// HasItem can test first.
        /// </summary>
        public void DeleteConstraint(System.String name) {
            _constraints.RemoveAt(Schema.FindItem(_constraints, name));
        }

        public void DeleteField(System.String name) {
            _fields.RemoveAt(Schema.FindItem(_fields, name));
        }

        public void DeleteIndex(System.String name) {
            _indexes.RemoveAt(Schema.FindItem(_indexes, name));
        }

        /// <summary>
        /// Checks constraints, then fields, then indexes, and stops at the first match. The result
        /// is marshalled to COM as a one-byte boolean.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public System.Boolean HasItem(System.String name) {
            System.Boolean found;
            found = Schema.FindItem(_constraints, name) >= 0;
            if (found == false)
                found = Schema.FindItem(_fields, name) >= 0;
            if (found == false)
                found = Schema.FindItem(_indexes, name) >= 0;
            return found;
        }

        /// <summary>
        /// Name is fixed at construction, while Expression and ExpressionContext can be reassigned;
        /// the setters do no checking, so null can be stored after construction.
        /// </summary>
        public class Constraint : Item {
            private System.String _expression;
            private System.String _expressionContext;
            private System.String _name;

            internal Constraint(System.String name, System.String expression, System.String expressionContext) {
                _name = name;
                _expression = expression;
                _expressionContext = expressionContext;
            }

            public virtual System.String Name {
                get {
                    return _name;
                }
            }

            public System.String Expression {
                get {
                    return _expression;
                }
                set {
                    _expression = value;
                }
            }

            public System.String ExpressionContext {
                get {
                    return _expressionContext;
                }
                set {
                    _expressionContext = value;
                }
            }
        }

        /// <summary>
        /// Read-only view over Schema's constraint list; it never adds or removes items itself.
        /// </summary>
        public class ConstraintSet : System.Collections.Generic.IEnumerable<Schema.Constraint> {
            private System.Collections.Generic.List<Schema.Constraint> _items;

            internal ConstraintSet(System.Collections.Generic.List<Schema.Constraint> items) {
                _items = items;
            }

            /// <summary>
            /// Late-bound indexer: a string selects by name, and any other value is read as a
            /// position.
            /// </summary>
            public Constraint this[System.Object obj] {
                get {
                    return IndexObjectToConstraint(obj);
                }
            }

            /// <summary>
            /// Returns null when no item has the name, whereas the integer indexer throws for a bad
            /// position.
            /// </summary>
            [ComVisible(false)]
            public Constraint this[System.String name] {
                get {
                    System.Int32 num;
                    num = Schema.FindItem(_items, name);
                    if (num >= 0)
                        return _items[num];
                    return null;
                }
            }

            /// <summary>
            /// The position goes straight to the list, so values outside 0 to Count-1 throw
            /// ArgumentOutOfRangeException.
            /// </summary>
            [ComVisible(false)]
            public Constraint this[System.Int32 index] {
                get {
                    return _items[index];
                }
            }

            /// <summary>
            /// Only an object whose runtime type is exactly String is treated as a name. Other
            /// values go through Convert.ToInt32, which rounds fractions to the nearest even
            /// integer, so 2.5 selects position 2 and 3.5 selects 4. A null key or an unknown name
            /// gives null.
            /// </summary>
            internal Constraint IndexObjectToConstraint(System.Object obj) {
                if (obj == null)
                    return null;
                if (obj.GetType() == typeof(System.String))
                    return this[(System.String) obj];
                return _items[System.Convert.ToInt32(obj)];
            }

            public System.Int32 Count {
                get {
                    return _items.Count;
                }
            }

            /// <summary>
            /// Hands the typed enumerator to EnumWrapper and exposes it as a non-generic
            /// IEnumerable.
            /// </summary>
            public System.Collections.IEnumerable EnumObj {
                get {
                    return new EnumWrapper(GetEnumerator());
                }
            }

            /// <summary>
            /// List's enumerator is a struct, so this cast boxes it; the boxed enumerator still
            /// throws if the list changes during enumeration.
            /// </summary>
            public virtual IEnumerator<Constraint> GetEnumerator() {return (IEnumerator<Constraint>) _items.GetEnumerator();}
            public virtual System.Collections.IEnumerator GetEnumeratorExpl() {return GetEnumerator();}
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {return GetEnumeratorExpl();}
        }

        /// <summary>
        /// The type is kept only as the raw integer _type. Type and TypeClr are two conversions of
        /// that one value, so setting either changes what the other returns.
        /// </summary>
        public class Field : Item {
            private System.String _expression;
            private System.String _expressionContext;
            private System.String _name;
            private System.Int32 _type;

            internal Field(System.String name, System.String expression, System.String expressionContext, System.Int32 type) {
                _name = name;
                _expression = expression;
                _expressionContext = expressionContext;
                _type = type;
            }

            public virtual System.String Name {
                get {
                    return _name;
                }
            }

            public System.String Expression {
                get {
                    return _expression;
                }
                set {
                    _expression = value;
                }
            }

            public System.String ExpressionContext {
                get {
                    return _expressionContext;
                }
                set {
                    _expressionContext = value;
                }
            }

            /// <summary>
            /// The type. This is the "friendly" string value of the type.
            /// Internally, the string value is converted to an integer enum.
            /// </summary>
            public System.String Type {
                get {
                    var result = FieldTypeToString(_type, true);
                    GC.KeepAlive(this);
                    return result;
                }
                set {
                    _type = FieldTypeFromString(value, true);
                    GC.KeepAlive(this);
                }
            }

            /// <summary>
            /// The type. This is the type as the CLR's <see cref="System.Type"/>.
            /// Internally, the type is converted to an integer enum.
            /// </summary>
            [ComVisible(false)]
            public System.Type TypeClr {
                get {
                    var result = TypeRawToClr(_type);
                    GC.KeepAlive(this);
                    return result;
                }
                set {
                    System.Int32 num;
                    // TypeClrToRaw gives a negative value for a CLR type with no raw mapping. That
                    // value is passed to ThrowError with ErrorTypeUnsupported before the
                    // assignment below.
                    num = TypeClrToRaw(value);
                    if (num < 0)
                        ThrowError(ErrorTypeUnsupported);
                    _type = num;
                    GC.KeepAlive(this);
                }
            }

            /// <summary>
            /// Exposes the stored integer with no string or CLR conversion.
            /// </summary>
            internal System.Int32 TypeRaw
            {
                get { return _type; }
            }
        }

        /// <summary>
        /// Same live-view design as ConstraintSet, over the field list.
        /// </summary>
        public class FieldSet : System.Collections.Generic.IEnumerable<Schema.Field> {
            private System.Collections.Generic.List<Schema.Field> _items;

            internal FieldSet(System.Collections.Generic.List<Schema.Field> items) {
                _items = items;
            }

            public Field this[System.Object obj] {
                get {
                    return IndexObjectToField(obj);
                }
            }

            [ComVisible(false)]
            public Field this[System.String name] {
                get {
                    System.Int32 num;
                    num = Schema.FindItem(_items, name);
                    if (num >= 0)
                        return _items[num];
                    return null;
                }
            }

            [ComVisible(false)]
            public Field this[System.Int32 index] {
                get {
                    return _items[index];
                }
            }

            internal Field IndexObjectToField(System.Object obj) {
                if (obj == null)
                    return null;
                if (obj.GetType() == typeof(System.String))
                    return this[(System.String) obj];
                return _items[System.Convert.ToInt32(obj)];
            }

            public System.Int32 Count {
                get {
                    return _items.Count;
                }
            }

            public System.Collections.IEnumerable EnumObj {
                get {
                    return new EnumWrapper(GetEnumerator());
                }
            }

            public virtual IEnumerator<Field> GetEnumerator() {return (IEnumerator<Field>) _items.GetEnumerator();}
            public virtual System.Collections.IEnumerator GetEnumeratorExpl() {return GetEnumerator();}
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {return GetEnumeratorExpl();}
        }

        /// <summary>
        /// All per-field compare options share the single integer _opts. Bits 0 to 3 are the
        /// descending, no-case, no-accent and no-symbols flags, and bits 4 to 19 hold a 16-bit
        /// collation value.
        /// </summary>
        public class IndexField : Item {
            internal const System.String SchemaIndexFieldTileReduce = "TileReduce";
            internal const System.String SchemaIndexFieldTileSize   = "TileSize";
            internal const System.String SchemaIndexFieldTileType   = "TileType";

            private const System.Int32 OptsCompareDescending =   1;
            private const System.Int32 OptsCompareNoCase     =   2;
            private const System.Int32 OptsCompareNoAccent   =   4;
            private const System.Int32 OptsCompareNoSymbols  =   8;
            private const System.Int32 OptsCompareCollateShift = 4;
            /// <summary>
            /// Covers bits 4 to 19, which is 0xffff shifted left by OptsCompareCollateShift.
            /// </summary>
            private const System.Int32 OptsCompareCollateMask = 0xffff0;

            private System.String _name;
            private System.Int32 _opts;
            private System.String _tileReduce;
            private System.String _tileSize;
            private System.String _tileType;

            internal IndexField(System.String name, System.Int32 opts) {
                _name = name;
                _opts = opts;
            }

            public virtual System.String Name {
                get {
                    return _name;
                }
            }

            // The collation as its raw integer value, stored in the option bits.
            private System.Int32 CollationRaw {
                get {
                    // Example: _opts 0x35 gives (0x35 >> 4) & 0xffff = 3, while the low flag bits
                    // 0x5 are ignored.
                    return (_opts >> OptsCompareCollateShift) & 0xffff;
                }
                set {
                    // Only the collation bits are cleared before the merge, so the four flags
                    // survive, and the new value is cut to 16 bits first. Setting 7 on _opts 0x35
                    // yields 0x05 | 0x70 = 0x75.
                    _opts &= ~OptsCompareCollateMask;
                    _opts |= (value & 0xffff) << OptsCompareCollateShift;
                }
            }


            public System.String Collation {
                get {
                    // Reads the same bits as CollationRaw.
                    var result = CollationToString((_opts >> OptsCompareCollateShift) & 0xffff, true);
                    GC.KeepAlive(this);
                    return result;
                }
                set {
                    CollationRaw = CollationFromString(value, true);
                    GC.KeepAlive(this);
                }
            }

            public System.Boolean Descending {
                [return: MarshalAs(UnmanagedType.U1)]
                get {
                    return (_opts & OptsCompareDescending) != 0;
                }
                [param: MarshalAs(UnmanagedType.U1)]
                set {
                    // Clears the bit, then sets it again only when value is true; no other bits
                    // are touched.
                    _opts &= ~OptsCompareDescending;
                    if (value)
                        _opts |= OptsCompareDescending;
                }
            }

            public System.Boolean IgnoreAccent {
                [return: MarshalAs(UnmanagedType.U1)]
                get {
                    // Here >> binds tighter than &, so this is (_opts >> 2) & 1, which is bit 2,
                    // the OptsCompareNoAccent value 4. For example, _opts 0x05 gives 1, which
                    // reads as true.
                    return (_opts >> 2 & 1) != 0;
                }
                [param: MarshalAs(UnmanagedType.U1)]
                set {
                    _opts &= ~OptsCompareNoAccent;
                    if (value)
                        _opts |= OptsCompareNoAccent;
                }
            }

            public System.Boolean IgnoreCase {
                [return: MarshalAs(UnmanagedType.U1)]
                get {
                    // Reads bit 1, the OptsCompareNoCase value 2, in the same way; _opts 0x05
                    // gives 0, which reads as false.
                    return (_opts >> 1 & 1) != 0;
                }
                [param: MarshalAs(UnmanagedType.U1)]
                set {
                    _opts &= ~OptsCompareNoCase;
                    if (value)
                        _opts |= OptsCompareNoCase;
                }
            }

            public System.Boolean IgnoreSymbols {
                [return: MarshalAs(UnmanagedType.U1)]
                get {
                    // Reads bit 3, the OptsCompareNoSymbols value 8; _opts 0x0D gives 1, which
                    // reads as true.
                    return (_opts >> 3 & 1) != 0;
                }
                [param: MarshalAs(UnmanagedType.U1)]
                set {
                    _opts &= ~OptsCompareNoSymbols;
                    if (value)
                        _opts |= OptsCompareNoSymbols;
                }
            }

            /// <summary>
            /// The three tile properties are plain strings with no validation or conversion on set.
            /// </summary>
            public System.String TileReduce {
                get {
                    return _tileReduce;
                }
                set {
                    _tileReduce = value;
                }
            }

            public System.String TileSize {
                get {
                    return _tileSize;
                }
                set {
                    _tileSize = value;
                }
            }

            public System.String TileType {
                get {
                    return _tileType;
                }
                set {
                    _tileType = value;
                }
            }

            /// <summary>
            /// The tile type as the CLR's <see cref="System.Type"/>.
            /// </summary>
            [ComVisible(false)]
            public System.Type TileTypeClr {
                get {
                    // A null tile type maps to a null CLR type and back. Otherwise the getter
                    // converts the string to a raw field type and then to a CLR type, and the
                    // setter runs the reverse path. After a CLR set, TileType holds
                    // FieldTypeToString's spelling rather than any text stored earlier.
                    var result = (_tileType == null) ? null :
                        TypeRawToClr(FieldTypeFromString(_tileType, false));
                    GC.KeepAlive(this);
                    return result;
                }
                set {
                    var result = (value == null) ? null :
                        FieldTypeToString(TypeClrToRaw(value), false);
                    _tileType = result;
                    GC.KeepAlive(this);
                }
            }

            /// <summary>
            /// Reads or replaces every flag and collation bit at once, with no masking.
            /// </summary>
            internal System.Int32 OptsRaw {
                get {
                    return _opts;
                }
                set {
                    _opts = value;
                }
            }
        }

        /// <summary>
        /// Live view over one Index's field list, with the same name, position and object indexers
        /// as the other sets.
        /// </summary>
        public class IndexFieldSet : System.Collections.Generic.IEnumerable<Schema.IndexField> {
            private System.Collections.Generic.List<Schema.IndexField> _items;

            internal IndexFieldSet(System.Collections.Generic.List<Schema.IndexField> items) {
                _items = items;
            }

            public IndexField this[System.Object obj] {
                get {
                    return IndexObjectToIndexField(obj);
                }
            }

            [ComVisible(false)]
            public IndexField this[System.String name] {
                get {
                    System.Int32 num;
                    num = Schema.FindItem(_items, name);
                    if (num >= 0)
                        return _items[num];
                    return null;
                }
            }

            [ComVisible(false)]
            public IndexField this[System.Int32 index] {
                get {
                    return _items[index];
                }
            }

            internal IndexField IndexObjectToIndexField(System.Object obj) {
                if (obj == null)
                    return null;
                if (obj.GetType() == typeof(System.String))
                    return this[(System.String) obj];
                return _items[System.Convert.ToInt32(obj)];
            }

            public System.Int32 Count {
                get {
                    return _items.Count;
                }
            }

            public System.Collections.IEnumerable EnumObj {
                get {
                    return new EnumWrapper(GetEnumerator());
                }
            }

            public virtual IEnumerator<IndexField> GetEnumerator() {return (IEnumerator<IndexField>) _items.GetEnumerator();}
            public virtual System.Collections.IEnumerator GetEnumeratorExpl() {return GetEnumerator();}
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {return GetEnumeratorExpl();}
        }

        /// <summary>
        /// Owns its field list and the IndexFieldSet view over it. Fields are added and removed
        /// only through AddField and DeleteField, while Fields itself is read-only.
        /// </summary>
        public class Index : Item {
            private System.Collections.Generic.List<IndexField> _fields;
            private IndexFieldSet _fieldsSet;
            private System.String _name;
            private System.Int32 _type;

            internal Index(System.String name, System.Int32 type) {
                _name = name;
                _type = type;
                _fields = new System.Collections.Generic.List<IndexField>();
                _fieldsSet = new IndexFieldSet(_fields);
            }

            public virtual System.String Name {
                get {
                    return _name;
                }
            }

            public IndexFieldSet Fields {
                get {
                    return _fieldsSet;
                }
            }

            /// <summary>
            /// The type. This is the "friendly" string value of the type.
            /// Internally, the string value is converted to an integer enum.
            /// </summary>
            public System.String Type {
                // The index type is held as a raw integer and converted to and from its string
                // form on each access.
                get {
                    var result = IndexTypeToString(_type, true);
                    GC.KeepAlive(this);
                    return result;
                }
                set {
                    _type = IndexTypeFromString(value, true);
                    GC.KeepAlive(this);
                }
            }

            internal System.Int32 TypeRaw
            {
                get { return _type; }
            }

            /// <summary>
            /// New index fields start with options 0, meaning ascending order, no compare flags and
            /// collation value 0. Names are checked only against this index's own fields.
            /// </summary>
            public void AddField(System.String name) {
                Schema.CheckNewItem(_fields, name);
                _fields.Add(new Schema.IndexField(name, 0));
            }

            /// <summary>
            /// An unknown name gives FindItem's -1, and RemoveAt rejects it with
            /// ArgumentOutOfRangeException; HasField can test first.
            /// </summary>
            public void DeleteField(System.String name) {
                _fields.RemoveAt(Schema.FindItem(_fields, name));
            }

            [return: MarshalAs(UnmanagedType.U1)]
            public System.Boolean HasField(System.String name) {
                return Schema.FindItem(_fields, name) >= 0;
            }
        }

        /// <summary>
        /// Live view over Schema's index list; the object indexer treats strings as names and other
        /// values as positions.
        /// </summary>
        public class IndexSet : System.Collections.Generic.IEnumerable<Schema.Index> {
            private System.Collections.Generic.List<Schema.Index> _items;

            internal IndexSet(System.Collections.Generic.List<Schema.Index> items) {
                _items = items;
            }

            public Index this[System.Object obj] {
                get {
                    return IndexObjectToIndex(obj);
                }
            }

            [ComVisible(false)]
            public Index this[System.String name] {
                get {
                    System.Int32 num;
                    num = Schema.FindItem(_items, name);
                    if (num >= 0)
                        return _items[num];
                    return null;
                }
            }

            [ComVisible(false)]
            public Index this[System.Int32 index] {
                get {
                    return _items[index];
                }
            }

            internal Index IndexObjectToIndex(System.Object obj) {
                if (obj == null)
                    return null;
                if (obj.GetType() == typeof(System.String))
                    return this[(System.String) obj];
                return _items[System.Convert.ToInt32(obj)];
            }

            public System.Int32 Count {
                get {
                    return _items.Count;
                }
            }

            public System.Collections.IEnumerable EnumObj {
                get {
                    return new EnumWrapper(GetEnumerator());
                }
            }

            public virtual IEnumerator<Index> GetEnumerator() {return (IEnumerator<Index>) _items.GetEnumerator();}
            public virtual System.Collections.IEnumerator GetEnumeratorExpl() {return GetEnumerator();}
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {return GetEnumeratorExpl();}
        }
    }
}
