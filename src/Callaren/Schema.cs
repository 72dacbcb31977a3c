/*
 * Keeps an in-memory description of a table's constraints, fields and indexes, each found by name
 * ignoring case. Every name must be unique across all three kinds. Each Add method checks the
 * name, turns a type name or System.Type into a raw integer through Module1, and appends a new
 * item to a list. Read-only set wrappers share those same lists, so an add, delete or Clear shows
 * in Constraints, Fields and Indexes at once. An Index keeps its own list of IndexField entries,
 * whose sort and compare options are packed into one integer. COM-visible overloads take loosely
 * typed object arguments, and the ComVisible(false) overloads give typed forms of the same calls.
 */
using System;
using System.Runtime.InteropServices;


namespace Callaren
{
   /// <summary>
   /// Owns the three item lists. Every public member ends in GC.KeepAlive(this), which keeps the
   /// object reachable until that point in the call.
   /// </summary>
   public class Schema
   {
      private Wrappers.Callback _callback;

      // derived collections:
      private System.Collections.Generic.List<Schema.Constraint> _constraints;
      /// <summary>
      /// Each set gets the list declared just before it, not a copy, so the set reads the live
      /// list.
      /// </summary>
      private ConstraintSet _constraintsSet;
      private System.Collections.Generic.List<Schema.Field> _fields;
      private FieldSet _fieldsSet;
      private System.Collections.Generic.List<Schema.Index> _indexes;
      private IndexSet _indexesSet;

      /// <summary>
      /// Scans the list in order and returns the index of the first item whose Name matches,
      /// ignoring case under the invariant culture, or -1 if none does. For example, "price"
      /// matches an item named "PRICE". Each element must implement Schema.Item or the cast fails.
      /// </summary>
      private static int FindItem(System.Collections.IList items, string name)
      {
         int i;
         int n = items.Count;
         for (i = 0; i < n; i++)
         {
            if (String.Equals(((Schema.Item)items[i]).Name, name,
                StringComparison.InvariantCultureIgnoreCase))
               return i;
         }
         return -1;
      }

      /// <summary>
      /// Checks a new name against all three lists, so a field cannot share a name with a
      /// constraint or an index. A null or empty name is reported first through Module1.Error.
      /// </summary>
      private void CheckNewItem(string name)
      {
         if ((name == null) || (name.Length == 0))
            Module1.Error(Module1.MSG_ERR_EMPTY_NAME);
         if ((FindItem(_constraints, name) >= 0) ||
              (FindItem(_fields, name) >= 0) ||
               (FindItem(_indexes, name) >= 0))
            Module1.Error(Module1.MSG_ERR_ALREADY_EXISTS);
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Checks a name against one list only. Index.AddField uses it, so an index field name only
      /// has to be unique within its own index and is not checked against the schema's fields.
      /// </summary>
      private static void CheckNewItem(System.Collections.IList items, string name)
      {
         if ((name == null) || (name.Length == 0))
            Module1.Error(Module1.MSG_ERR_EMPTY_NAME);
         if (FindItem(items, name) >= 0)
            Module1.Error(Module1.MSG_ERR_ALREADY_EXISTS);
      }

      /// <summary>
      /// Builds the empty lists before their sets, because each set must be given the list object
      /// it wraps.
      /// </summary>
      internal Schema(Wrappers.Callback callback)
      {
         _callback = callback;
         _constraints = new System.Collections.Generic.List<Schema.Constraint>();
         _fields = new System.Collections.Generic.List<Schema.Field>();
         _indexes = new System.Collections.Generic.List<Schema.Index>();
         _constraintsSet = new ConstraintSet(_constraints);
         _fieldsSet = new FieldSet(_fields);
         _indexesSet = new IndexSet(_indexes);
      }

      public Schema.ConstraintSet Constraints => _constraintsSet;

      public Schema.FieldSet Fields => _fieldsSet;

      public Schema.IndexSet Indexes => _indexesSet;

      /// <summary>
      /// COM form of the call. The context is taken with "as string", so a value left out or not a
      /// string becomes null, and AddConstraintCore then stores it as "".
      /// </summary>
      public void AddConstraint(
         string name,
         string expression,
         [Optional] object expressionContext) => AddConstraintCore(
            name, expression, (expressionContext as string));

      [ComVisible(false)]
      public void AddConstraint(
         string name,
         string expression,
         string expressionContext) => AddConstraintCore(
            name, expression, expressionContext);

      [ComVisible(false)]
      public void AddConstraint(
         string name,
         string expression) => AddConstraintCore(
            name, expression, "");

      /// <summary>
      /// Shared path for all AddConstraint overloads. A null context is stored as "", so a
      /// constraint built here never holds a null ExpressionContext. The expression itself is
      /// stored as given, with no check.
      /// </summary>
      internal void AddConstraintCore(
         string name,
         string expression,
         string expressionContext)
      {
         CheckNewItem(name);
         if (expressionContext == null)
            expressionContext = "";
         _constraints.Add(new Schema.Constraint(
            name,
            expression,
            expressionContext));
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Maps the CLR type to a raw id with Module1.GetTypeId. AddFieldCore rejects a negative id.
      /// </summary>
      [ComVisible(false)]
      public void AddField(string name, System.Type type)
      {
         AddFieldCore(
            name, Module1.GetTypeId(type), "", "");
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Maps the type name to a raw id with Module1.TypeNameToRaw. AddFieldCore rejects a negative
      /// result.
      /// </summary>
      public void AddField(string name,
         string type)
      {
         AddFieldCore(
            name, Module1.TypeNameToRaw(type, true), "", "");
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Computed field with a CLR type. The expression and context are passed through unchanged.
      /// </summary>
      [ComVisible(false)]
      public void AddFieldComputed(string name,
         System.Type type,
         string expression,
         string expressionContext)
      {
         AddFieldCore(
            name, Module1.GetTypeId(type), expression, expressionContext);
         GC.KeepAlive(this);
      }

      [ComVisible(false)]
      public void AddFieldComputed(string name,
         System.Type type,
         string expression)
      {
         AddFieldCore(
            name, Module1.GetTypeId(type), expression, "");
         GC.KeepAlive(this);
      }

      /// <summary>
      /// COM form. A context that is left out or is not a string reaches AddFieldCore as null and
      /// is stored as "".
      /// </summary>
      public void AddFieldComputed(string name,
         string type,
         string expression,
         [Optional] object expressionContext)
      {
         AddFieldCore(
            name, Module1.TypeNameToRaw(type, true), expression, (expressionContext as string));
         GC.KeepAlive(this);
      }

      [ComVisible(false)]
      public void AddFieldComputed(string name,
         string type,
         string expression,
         string expressionContext)
      {
         AddFieldCore(
            name, Module1.TypeNameToRaw(type, true), expression, expressionContext);
         GC.KeepAlive(this);
      }

      [ComVisible(false)]
      public void AddFieldComputed(string name,
         string type,
         string expression)
      {
         AddFieldCore(
            name, Module1.TypeNameToRaw(type, true), expression, "");
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Shared path for plain and computed fields. A plain field is simply one whose expression is
      /// "". The name check runs before the type check, so a duplicate name is reported even when
      /// the type is also invalid.
      /// </summary>
      internal void AddFieldCore(string name,
         int type,
         string expression,
         string expressionContext)
      {
         CheckNewItem(name);
         // A negative raw type is reported through Module1.Error with Module1.qc.
         if (type < 0)
            Module1.Error(Module1.qc);
         if (expressionContext == null)
            expressionContext = "";
         _fields.Add(new Schema.Field(
            name,
            expression,
            expressionContext,
            type));
         GC.KeepAlive(this);
      }

      /// <summary>
      /// COM form. Module1.ToStringArray turns the loose fields argument into a string array before
      /// the shared path runs.
      /// </summary>
      public void AddIndex(string name,
         string type,
         [Optional] object fields)
      {
         string[] fieldNames = Module1.ToStringArray(fields);
         AddIndexCore(
            name, Module1.IndexTypeToRaw(type, true), fieldNames);
         GC.KeepAlive(this);
      }

      [ComVisible(false)]
      public void AddIndex(string name,
         string type,
         string[] fields)
      {
         AddIndexCore(
            name, Module1.IndexTypeToRaw(type, true), fields);
         GC.KeepAlive(this);
      }

      [ComVisible(false)]
      public void AddIndex(string name,
         string type)
      {
         // Passing null to AddIndexCore creates an index with no fields, which can be added later
         // through Index.AddField.
         AddIndexCore(
            name, Module1.IndexTypeToRaw(type, true), null);
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Checks the name and raw type, then builds the index and adds each listed field in order
      /// through Index.AddField. A repeated field name is caught there. The index goes into the
      /// schema list only after all its fields are added. A null fields array gives an empty index.
      /// </summary>
      internal void AddIndexCore(string name,
         int type,
         string[] fields)
      {
         CheckNewItem(name);
         if (type < 0)
            Module1.Error(Module1.qc);
         Schema.Index index = new Schema.Index(name, type);
         if (fields != null)
         {
            for (int i = 0; i < fields.Length; i++)
               index.AddField(fields[i]);
         }

         _indexes.Add(index);
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Empties the shared lists in place, so the set objects already handed out stay valid and
      /// show zero items.
      /// </summary>
      public void Clear()
      {
         _constraints.Clear();
         _fields.Clear();
         _indexes.Clear();
         GC.KeepAlive(this);
      }

      /// <summary>
      /// A name not present makes FindItem return -1, and List.RemoveAt(-1) then throws
      /// ArgumentOutOfRangeException. Matching ignores case.
      /// </summary>
      public void DeleteConstraint(string name)
      {
         _constraints.RemoveAt(FindItem(_constraints, name));
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Same lookup rule as DeleteConstraint: the first field matching the name, ignoring case, is
      /// removed, and an unknown name throws from RemoveAt.
      /// </summary>
      public void DeleteField(string name)
      {
         _fields.RemoveAt(FindItem(_fields, name));
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Same lookup rule as DeleteConstraint, applied to the index list. Removing an index also
      /// drops its IndexField list with it.
      /// </summary>
      public void DeleteIndex(string name)
      {
         _indexes.RemoveAt(FindItem(_indexes, name));
         GC.KeepAlive(this);
      }

      /// <summary>
      /// Returns true if any constraint, field or index has this name, ignoring case. This is the
      /// same test CheckNewItem uses to report a duplicate.
      /// </summary>
      [return: MarshalAs(UnmanagedType.U1)]
      public bool HasItem(
         string name)
      {
         bool result = ((FindItem(_constraints, name) >= 0) ||
                         (FindItem(_fields, name) >= 0) ||
                          (FindItem(_indexes, name) >= 0));
         GC.KeepAlive(this);
         return result;
      }

      /// <summary>
      /// Named check expression with its context string. The name is fixed at construction, so
      /// renaming can never break the schema-wide uniqueness rule. The expression and context can
      /// be changed freely.
      /// </summary>
      public class Constraint : Schema.Item
      {
         private string _name;
         private string _expression;
         private string _expressionContext;

         internal Constraint(string name,
            string expression,
            string expressionContext)
         {
            _name = name;
            _expression = expression;
            _expressionContext = expressionContext;
         }

         public virtual string Name => _name;

         public string Expression
         {
            get => _expression;
            set => _expression = value;
         }

         public string ExpressionContext
         {
            get => _expressionContext;
            set => _expressionContext = value;
         }
      }

      /// <summary>
      /// Read-only view over the schema's constraint list. It has no methods to add or remove
      /// items.
      /// </summary>
      public class ConstraintSet
         : System.Collections.Generic.IEnumerable<Schema.Constraint>
      {
         private System.Collections.Generic.List<Schema.Constraint> _items;

         internal ConstraintSet(System.Collections.Generic.List<Constraint> items)
         {
            _items = items;
         }

         // Custom default indexer property named "Item":
         public Schema.Constraint this[object obj] => IndexObjectToConstraint(obj);

         /// <summary>
         /// Returns null for an unknown name instead of throwing. This differs from the integer
         /// indexer, which throws when out of range.
         /// </summary>
         [ComVisible(false)]
         public Schema.Constraint this[string name]
         {
            get
            {
               int i = FindItem(_items, name);
               if (i >= 0)
               {
                  Schema.Constraint result = _items[i];
                  GC.KeepAlive(this);
                  return result;
               }
               GC.KeepAlive(this);
               return null;
            }
         }

         /// <summary>
         /// Plain list access: an index outside 0 to Count-1 throws ArgumentOutOfRangeException.
         /// </summary>
         [ComVisible(false)]
         public Schema.Constraint this[int index]
         {
            get
            {
               Schema.Constraint result = _items[index];
               GC.KeepAlive(this);
               return result;
            }
         }

         /// <summary>
         /// Null gives null. A string is looked up by name. Anything else goes through
         /// Convert.ToInt32 and is then used as a position, so 2.5 rounds to 2 and 3.5 to 4 under
         /// banker's rounding, and a value that cannot be converted throws.
         /// </summary>
         internal Schema.Constraint IndexObjectToConstraint(object obj)
         {
            if (obj == null)
               return null;
            if (obj.GetType() == typeof(string))
            {
               GC.KeepAlive(this);
               return this[(string)obj];
            }
            int index = Convert.ToInt32(obj);
            Schema.Constraint result = _items[index];
            GC.KeepAlive(this);
            return result;
         }

         public int Count
         {
            get
            {
               int result = _items.Count;
               GC.KeepAlive(this);
               return result;
            }
         }

         /// <summary>
         /// Gives the same enumeration as a non-generic IEnumerable, through EnumWrapper.
         /// </summary>
         public System.Collections.IEnumerable EnumObj
            => new EnumWrapper(GetEnumerator());

         /// <summary>
         /// Returns the live List enumerator. Adding or removing constraints while it is in use
         /// makes its next MoveNext throw InvalidOperationException.
         /// </summary>
         public virtual System.Collections.Generic.IEnumerator<Schema.Constraint> GetEnumerator()
         {
            System.Collections.Generic.IEnumerator<Schema.Constraint> result =
               _items.GetEnumerator();
            GC.KeepAlive(this);
            return result;
         }

         /// <summary>
         /// The non-generic IEnumerable.GetEnumerator below goes through here, so an override of
         /// either virtual method also changes non-generic enumeration.
         /// </summary>
         public virtual System.Collections.IEnumerator GetEnumeratorExpl()
         {
            return GetEnumerator();
         }

         System.Collections.IEnumerator
            System.Collections.IEnumerable.
               GetEnumerator() => GetEnumeratorExpl();
      }

      /// <summary>
      /// Schema column with a raw integer type id. The type is only readable and writable as a name
      /// or a System.Type, and both are converted through Module1 on each access.
      /// </summary>
      public class Field : Item
      {
         private string _name;
         private string _expression;
         private string _expressionContext;
         private int _type;

         internal Field(string name,
            string expression,
            string expressionContext,
            int type)
         {
            _name = name;
            _expression = expression;
            _expressionContext = expressionContext;
            _type = type;
         }

         public virtual string Name => _name;

         public string Expression
         {
            get => _expression;
            set => _expression = value;
         }

         public string ExpressionContext
         {
            get => _expressionContext;
            set => _expressionContext = value;
         }

         /// <summary>
         /// The getter converts the stored id back to a name on each read. The setter stores
         /// whatever TypeNameToRaw returns, with no negative check here.
         /// </summary>
         public string Type
         {
            get
            {
               string result = Module1.TypeRawToName(_type, true);
               GC.KeepAlive(this);
               return result;
            }
            set
            {
               _type = Module1.TypeNameToRaw(value, true);
               GC.KeepAlive(this);
            }
         }

         /// <summary>
         /// CLR view of the same raw id. Unlike Type, its setter rejects a negative id through
         /// Module1.Error before storing it.
         /// </summary>
         [ComVisible(false)]
         public System.Type TypeClr
         {
            get
            {
               System.Type result = Module1.GetTypeById(_type);
               GC.KeepAlive(this);
               return result;
            }
            set
            {
               int i = Module1.GetTypeId(value);
               if (i < 0)
                  Module1.Error(Module1.qc);
               _type = i;
               GC.KeepAlive(this);
            }
         }

         /// <summary>
         /// Raw id exactly as stored, for other code in this assembly.
         /// </summary>
         internal int TypeRaw => _type;
      }

      /// <summary>
      /// Read-only view over the schema's field list. Its lookup rules match ConstraintSet: a
      /// missing name gives null, and a bad position throws.
      /// </summary>
      public class FieldSet
         : System.Collections.Generic.IEnumerable<Schema.Field>
      {
         private System.Collections.Generic.List<Schema.Field> _items;

         internal FieldSet(System.Collections.Generic.List<Schema.Field> items)
         {
            _items = items;
         }

         // Custom default indexer property named "Item":
         public Schema.Field this[object obj] => IndexObjectToField(obj);

         [ComVisible(false)]
         public Schema.Field this[string name]
         {
            get
            {
               int i = FindItem(_items, name);
               if (i >= 0)
               {
                  Schema.Field result = _items[i];
                  GC.KeepAlive(this);
                  return result;
               }
               GC.KeepAlive(this);
               return null;
            }
         }

         [ComVisible(false)]
         public Schema.Field this[int index]
         {
            get
            {
               Schema.Field result = _items[index];
               GC.KeepAlive(this);
               return result;
            }
         }

         /// <summary>
         /// Same dispatch as IndexObjectToConstraint: null gives null, a string is a name lookup,
         /// and any other value is converted to an int position.
         /// </summary>
         internal Schema.Field IndexObjectToField(object obj)
         {
            if (obj == null)
               return null;
            if (obj.GetType() == typeof(string))
            {
               GC.KeepAlive(this);
               return this[(string)obj];
            }
            int index = Convert.ToInt32(obj);
            Schema.Field result = _items[index];
            GC.KeepAlive(this);
            return result;
         }

         public int Count
         {
            get
            {
               int result = _items.Count;
               GC.KeepAlive(this);
               return result;
            }
         }

         public System.Collections.IEnumerable EnumObj
            => new EnumWrapper(GetEnumerator());

         /// <summary>
         /// Live enumerator over the shared list. It becomes invalid if fields are added or deleted
         /// during enumeration.
         /// </summary>
         public virtual System.Collections.Generic.IEnumerator<Schema.Field> GetEnumerator()
         {
            System.Collections.Generic.IEnumerator<Schema.Field> result =
               _items.GetEnumerator();
            GC.KeepAlive(this);
            return result;
         }

         public virtual System.Collections.IEnumerator GetEnumeratorExpl()
         {
            return GetEnumerator();
         }

         System.Collections.IEnumerator
            System.Collections.IEnumerable.
               GetEnumerator() => GetEnumeratorExpl();
      }

      /// <summary>
      /// One column within an index. Its compare options and collation are all packed into _opts,
      /// and the tile settings are plain strings.
      /// </summary>
      public class IndexField : Item
      {
         private string _name;
         private int _opts;
         private string _tileReduce;
         private string _tileSize;
         private string _tileType;

         /// <summary>
         /// Bits 0 to 3 of _opts hold four on/off flags.
         /// </summary>
         private const int OptsCompareDescending = 0x01;
         private const int OptsCompareNoCase = 0x02;
         private const int OptsCompareNoAccent = 0x04;
         private const int OptsCompareNoSymbols = 0x08;

         /// <summary>
         /// Bits 4 to 19 hold a 16-bit collation id, so the mask is 0xFFFF0.
         /// </summary>
         private const int OptsCompareCollateShift = 4;
         private const int OptsCompareCollateMask = 0xffff << OptsCompareCollateShift;

         /// <summary>
         /// String names that match the three tile properties below.
         /// </summary>
         internal const string SchemaIndexFieldTileReduce = "TileReduce";
         internal const string SchemaIndexFieldTileSize = "TileSize";
         internal const string SchemaIndexFieldTileType = "TileType";

         /// <summary>
         /// Index.AddField passes opts 0, so a new field sorts ascending, with every ignore flag
         /// off and collation id 0.
         /// </summary>
         internal IndexField(string name, int opts)
         {
            _name = name;
            _opts = opts;
         }

         public virtual string Name => _name;

         /// <summary>
         /// Replaces only bits 4 to 19 and leaves the flags alone. For example, setting 7 on 0x35
         /// keeps 0x35 &amp; ~0xFFFF0 = 0x05, then ORs in 7 &lt;&lt; 4 = 0x70, giving 0x75. Values
         /// above 0xFFFF are cut to their low 16 bits.
         /// </summary>
         private int CollationRaw
         {
            get => ((_opts >> OptsCompareCollateShift) & 0xffff);
            set => _opts = (_opts & ~OptsCompareCollateMask)
               | ((value & 0xffff) << OptsCompareCollateShift);
         }

         /// <summary>
         /// Reads the same 16 bits as CollationRaw and maps them to a name. The setter maps a name
         /// to an id and stores it through CollationRaw.
         /// </summary>
         public string Collation
         {
            get
            {
               string result = Module1.CollationTypeRawToName(
                  (_opts >> OptsCompareCollateShift) & 0xffff, true);
               GC.KeepAlive(this);
               return result;
            }
            set
            {
               CollationRaw = Module1.CollationTypeNameToRaw(value, true);
               GC.KeepAlive(this);
            }
         }

         /// <summary>
         /// Each flag setter first clears its bit and then sets it again only when the value is
         /// true. For example, _opts 0x21 with Descending false becomes 0x20, and the collation
         /// bits are not touched.
         /// </summary>
         public bool Descending
         {
            [return: MarshalAs(UnmanagedType.U1)]
            get => ((_opts & OptsCompareDescending) != 0);
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
               int opts = _opts & ~OptsCompareDescending;
               _opts = opts;
               if (value)
                  _opts = opts | OptsCompareDescending;
            }
         }

         public bool IgnoreAccent
         {
            [return: MarshalAs(UnmanagedType.U1)]
            get => (_opts & OptsCompareNoAccent) != 0;
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
               int opts = _opts & ~OptsCompareNoAccent;
               _opts = opts;
               if (value)
                  _opts = opts | OptsCompareNoAccent;
            }
         }

         /// <summary>
         /// Setting IgnoreCase to true on opts 0x01 gives 0x03. The descending bit is kept.
         /// </summary>
         public bool IgnoreCase
         {
            [return: MarshalAs(UnmanagedType.U1)]
            get => (_opts & OptsCompareNoCase) != 0;
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
               int opts = _opts & ~OptsCompareNoCase;
               _opts = opts;
               if (value)
                  _opts = opts | OptsCompareNoCase;
            }
         }

         public bool IgnoreSymbols
         {
            [return: MarshalAs(UnmanagedType.U1)]
            get => (_opts & OptsCompareNoSymbols) != 0;
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
               int opts = _opts & ~OptsCompareNoSymbols;
               _opts = opts;
               if (value)
                  _opts = opts | OptsCompareNoSymbols;
            }
         }

         /// <summary>
         /// Stored as given, with no check.
         /// </summary>
         public string TileReduce
         {
            get => _tileReduce;
            set => _tileReduce = value;
         }

         public string TileSize
         {
            get => _tileSize;
            set => _tileSize = value;
         }

         public string TileType
         {
            get => _tileType;
            set => _tileType = value;
         }

         /// <summary>
         /// Goes through the TileType string. Null maps to null both ways. A non-null value goes
         /// name to raw id to Type, or Type to id to name, with false passed as the flag, unlike
         /// Field.Type, which passes true.
         /// </summary>
         [ComVisible(false)]
         public System.Type TileTypeClr
         {
            get
            {
               System.Type result = (_tileType != null) ? Module1.GetTypeById(
                  Module1.TypeNameToRaw(_tileType, false)) : null;
               GC.KeepAlive(this);
               return result;
            }
            set
            {
               _tileType = (value != null) ? Module1.TypeRawToName(Module1.GetTypeId(value), false) : null;
               GC.KeepAlive(this);
            }
         }

         /// <summary>
         /// Whole packed word, flags and collation together, for other code in this assembly.
         /// </summary>
         internal int OptsRaw
         {
            get => _opts;
            set => _opts = value;
         }
      }

      /// <summary>
      /// Read-only view over one index's field list. It uses the same name-or-position lookup as
      /// the other sets.
      /// </summary>
      public class IndexFieldSet
         : System.Collections.Generic.IEnumerable<Schema.IndexField>
      {
         private System.Collections.Generic.List<Schema.IndexField> _items;

         internal IndexFieldSet(System.Collections.Generic.List<IndexField> items)
         {
            _items = items;
         }

         // Custom default indexer property named "Item":
         public Schema.IndexField this[object obj] => IndexObjectToIndexField(obj);

         [ComVisible(false)]
         public Schema.IndexField this[string name]
         {
            get
            {
               int i = FindItem(_items, name);
               if (i >= 0)
               {
                  Schema.IndexField result = _items[i];
                  GC.KeepAlive(this);
                  return result;
               }
               GC.KeepAlive(this);
               return null;
            }
         }

         [ComVisible(false)]
         public Schema.IndexField this[int index]
         {
            get
            {
               Schema.IndexField result = _items[index];
               GC.KeepAlive(this);
               return result;
            }
         }

         /// <summary>
         /// Null gives null, a string is looked up by name, and any other value is converted with
         /// Convert.ToInt32 and used as a position.
         /// </summary>
         internal Schema.IndexField IndexObjectToIndexField(object obj)
         {
            if (obj == null)
               return null;
            if (obj.GetType() == typeof(string))
            {
               GC.KeepAlive(this);
               return this[(string)obj];
            }
            int index = Convert.ToInt32(obj);
            Schema.IndexField result = _items[index];
            GC.KeepAlive(this);
            return result;
         }

         public int Count
         {
            get
            {
               int result = _items.Count;
               GC.KeepAlive(this);
               return result;
            }
         }

         public System.Collections.IEnumerable EnumObj
            => new EnumWrapper(GetEnumerator());

         /// <summary>
         /// Enumerates the live field list of one index.
         /// </summary>
         public virtual System.Collections.Generic.IEnumerator<Schema.IndexField>
            GetEnumerator()
         {
            System.Collections.Generic.IEnumerator<Schema.IndexField> result =
               _items.GetEnumerator();
            GC.KeepAlive(this);
            return result;
         }

         public virtual System.Collections.IEnumerator GetEnumeratorExpl()
         {
            return GetEnumerator();
         }

         System.Collections.IEnumerator
            System.Collections.IEnumerable.
               GetEnumerator() => GetEnumeratorExpl();
      }

      /// <summary>
      /// Named index with a raw type id and its own ordered field list. The IndexFieldSet shares
      /// that list, so fields added here show through Fields at once.
      /// </summary>
      public class Index : Item
      {
         private string _name;
         private int _type;
         private System.Collections.Generic.List<Schema.IndexField> _fields;
         private IndexFieldSet _fieldsSet;

         internal Index(string name,
            int type)
         {
            _name = name;
            _type = type;
            _fields = new System.Collections.Generic.List<Schema.IndexField>();
            _fieldsSet = new IndexFieldSet(_fields);
         }

         public virtual string Name => _name;

         public Schema.IndexFieldSet Fields => _fieldsSet;

         /// <summary>
         /// The setter converts the name with IndexTypeToRaw and stores the result directly.
         /// </summary>
         public string Type
         {
            get
            {
               string result = Module1.IndexTypeRawToName(_type, true);
               GC.KeepAlive(this);
               return result;
            }
            set
            {
               _type = Module1.IndexTypeToRaw(value, true);
               GC.KeepAlive(this);
            }
         }

         internal int TypeRaw => _type;

         /// <summary>
         /// The name only has to be unique within this index. The new entry starts with all options
         /// cleared.
         /// </summary>
         public void AddField(string name)
         {
            CheckNewItem(_fields, name);
            _fields.Add(new Schema.IndexField(name, 0));
            GC.KeepAlive(this);
         }

         /// <summary>
         /// An unknown name makes FindItem return -1, and RemoveAt then throws
         /// ArgumentOutOfRangeException.
         /// </summary>
         public void DeleteField(string name)
         {
            _fields.RemoveAt(FindItem(_fields, name));
            GC.KeepAlive(this);
         }

         /// <summary>
         /// Checks only this index's own fields, ignoring case.
         /// </summary>
         [return: MarshalAs(UnmanagedType.U1)]
         public bool HasField(
            string name)
         {
            bool result = (FindItem(_fields, name) >= 0);
            GC.KeepAlive(this);
            return result;
         }
      }

      /// <summary>
      /// Read-only view over the schema's index list. A missing name gives null.
      /// </summary>
      public class IndexSet
         : System.Collections.Generic.IEnumerable<Schema.Index>
      {
         private System.Collections.Generic.List<Schema.Index> _items;

         internal IndexSet(System.Collections.Generic.List<Schema.Index> items)
         {
            _items = items;
         }

         // Custom default indexer property named "Item":
         public Schema.Index this[object obj] => IndexObjectToIndex(obj);

         [ComVisible(false)]
         public Schema.Index this[string name]
         {
            get
            {
               int i = FindItem(_items, name);
               if (i >= 0)
               {
                  Schema.Index result = _items[i];
                  GC.KeepAlive(this);
                  return result;
               }
               GC.KeepAlive(this);
               return null;
            }
         }

         [ComVisible(false)]
         public Schema.Index this[int index]
         {
            get
            {
               Schema.Index result = _items[index];
               GC.KeepAlive(this);
               return result;
            }
         }

         /// <summary>
         /// Null gives null, and a string goes to the name indexer. Any other value becomes a
         /// position through Convert.ToInt32, and an out-of-range position throws.
         /// </summary>
         internal Schema.Index IndexObjectToIndex(object obj)
         {
            if (obj == null)
               return null;

            if (obj.GetType() == typeof(string))
            {
               GC.KeepAlive(this);
               return this[(string)obj];
            }

            int index = Convert.ToInt32(obj);
            Schema.Index result = _items[index];
            GC.KeepAlive(this);
            return result;
         }

         public int Count
         {
            get
            {
               int result = _items.Count;
               GC.KeepAlive(this);
               return result;
            }
         }

         public System.Collections.IEnumerable EnumObj
            => new EnumWrapper(GetEnumerator());

         /// <summary>
         /// Live enumerator over the shared list. Changing indexes during enumeration invalidates
         /// it.
         /// </summary>
         public virtual System.Collections.Generic.IEnumerator<Schema.Index> GetEnumerator()
         {
            System.Collections.Generic.IEnumerator<Schema.Index> result =
               _items.GetEnumerator();
            GC.KeepAlive(this);
            return result;
         }

         public virtual System.Collections.IEnumerator GetEnumeratorExpl()
         {
            return GetEnumerator();
         }

         System.Collections.IEnumerator
            System.Collections.IEnumerable.
               GetEnumerator() => GetEnumeratorExpl();
      }

      /// <summary>
      /// Common contract for the four item kinds, so one FindItem can search any of their lists by
      /// Name.
      /// </summary>
      public interface Item
      {
         string Name { get; }
      }
   }
}
