// Plain stand-in for the native desktop GIS host's engine: its implementation of
// Wrappers.Callback over plain in-memory data. A database holds named components (tables with a
// schema and records, child databases, other kinds with properties only); Run and RunCompile
// accept only "TABLE [name]". Every answer is computed from what the caller gave it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Callaren;

namespace Host
{
	public class Engine : Wrappers.Callback
	{
		public readonly Dictionary<long, object> Objects = new Dictionary<long, object>();
		long _next;

		public readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

		public long Add(object target)
		{
			Objects[++_next] = target;
			return _next;
		}

		public T Get<T>(long handle) => (T)Objects[handle];

		public override void ReleaseHandle(long handle) => Objects.Remove(handle);

		public override void Shutdown() => Objects.Clear();

		/// <summary>An alias is a file of that name beside the host.</summary>
		public override string ResolveAlias(string name)
		{
			string path = Directory.GetFiles(Folder).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
			return path;
		}

		public override string GetTechnologyForFile(string file, bool mayOpen)
		{
			string extension = Path.GetExtension(file ?? "").ToLowerInvariant();
			if (extension == ".csv") return "csv";
			if (extension == ".map") return "callaren";
			return mayOpen && File.Exists(file) ? "text" : null;
		}

		// Host value contexts

		public override int GetValueCount(long context) => Get<HostValues>(context).Names.Count;

		public override string GetValueName(long context, int index) => Get<HostValues>(context).Names[index];

		public override int GetValueType(long context, int index) => Get<HostValues>(context).Types[index];

		public override IntPtr GetValueData(long context, int index, out int size) => Get<HostValues>(context).Get(index, out size);

		public override void SetValueData(long context, int index, int type, IntPtr data, int size)
		{
			byte[] bytes = new byte[size];
			if (size > 0) System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, size);
			Get<HostValues>(context).Set(index, type, data == IntPtr.Zero ? null : bytes);
		}

		/// <summary>The values of a context that the library handed over (a ValueSet's).</summary>
		public static Dictionary<string, object> Read(long context)
		{
			var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			if (context == 0) return result;
			object values = Native.Target(context);
			int count = (int)Native.Call("GetValueCount", values);
			for (int i = 0; i < count; i++)
				result[((ValueSet)values)[i].Name] = Native.Call("GetValueData", values, i);
			return result;
		}

		static void Write(long context, Dictionary<string, object> record)
		{
			if (context == 0) return;
			object values = Native.Target(context);
			int count = (int)Native.Call("GetValueCount", values);
			for (int i = 0; i < count; i++)
			{
				object data;
				if (record.TryGetValue(((ValueSet)values)[i].Name, out data)) Native.Call("SetValueData", values, i, data);
			}
		}

		long Fields(IEnumerable<KeyValuePair<string, Type>> fields)
		{
			var values = new HostValues();
			foreach (var field in fields) values.Add(field.Key, (int)Native.Call("GetTypeId", field.Value));
			return Add(values);
		}

		// Application and databases

		public override long CreateDatabase(string technology, string connection, bool forceDiscover) =>
			Add(new Database { Technology = technology, Connection = connection });

		public override int GetDatabaseOpts(long database) => Get<Database>(database).ReadOnly ? 0 : 31;

		public override bool ControlCheck(long database, string action)
		{
			Database db = Get<Database>(database);
			switch (action)
			{
			case "ActionCheckReadOnly": return db.ReadOnly;
			case "ActionCheckSave": case "ActionCheckSaveCompact": case "ActionCheckRefresh": return !db.ReadOnly;
			case "ActionCheckSaveNeeded": case "ActionCheckSaveCompactNeeded": return db.Modified;
			case "ActionCheckSaveAsNeeded": return db.Path == null;
			case "ActionCheckMigrate": case "ActionCheckMigrateNeeded": return db.Version < Database.CurrentVersion;
			}
			throw new ArgumentException("Unknown action: " + action);
		}

		public override void ControlBlank(long database, string action)
		{
			Database db = Get<Database>(database);
			if (action == "ActionMigrate" && db.Version < Database.CurrentVersion)
			{
				db.Version = Database.CurrentVersion;
				db.Modified = true;
			}
			else if (action != "ActionRefresh") throw new InvalidOperationException("Can't run " + action + ".");
		}

		public override void ControlSave(long database, string action, string path)
		{
			Database db = Get<Database>(database);
			db.Path = path ?? db.Path ?? throw new InvalidOperationException("Save needs a path.");
			var lines = db.Components.Select(c => c.Key + "\t" + c.Value.Type + "\t" + (c.Value is Table t ? t.Records.Count : 0));
			File.WriteAllLines(db.Path, action == "ActionSaveCompact" ? lines.Where(l => !l.EndsWith("\t0")) : lines);
			db.Modified = false;
		}

		public override string GetPropertyDatabase(long database, string name)
		{
			Database db = Get<Database>(database);
			if (name == "connection") return db.Connection;
			if (name == "technology") return db.Technology;
			return name == "technologyresolved" ? (db.Technology == "" ? "callaren" : db.Technology) : null;
		}

		/// <summary>Writes a table as CSV text to the "Source" path of the properties.</summary>
		public override void Export(long database, string name, string technology, string properties)
		{
			Table table = (Table)Get<Database>(database).Components[name];
			string path = (string)new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(properties)["Source"];
			if (technology != "csv") throw new NotSupportedException("Can't export to " + technology + ".");
			var fields = table.Fields.Keys.ToList();
			File.WriteAllLines(path, new[] { string.Join(",", fields) }.Concat(table.Records.Select(r => string.Join(",", fields.Select(f => r.TryGetValue(f, out var v) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "")))));
		}

		public override void DesignComponent(long database, string name, Schema schema, string properties)
		{
			Component component = Get<Database>(database).Components[name];
			if (schema != null) ((Table)component).Design(schema);
			if (properties != null) component.SetProperties(properties);
			Get<Database>(database).Modified = true;
		}

		public override long GetChild(long database, string name, bool connect, bool forceDiscover) =>
			Get<Database>(database).Components.TryGetValue(name, out Component c) && c is Database ? Add(c) : 0;

		public override string GetProperties(long database, string name, string properties) =>
			Get<Database>(database).Components[name].GetProperties(properties);

		public override void SetProperties(long database, string name, string properties)
		{
			Get<Database>(database).Components[name].SetProperties(properties);
			Get<Database>(database).Modified = true;
		}

		/// <summary>Adds a component, under the name or, if taken, the name with a number.</summary>
		public override string InsertComponent(long database, string name, string type, Schema schema, string properties)
		{
			Database db = Get<Database>(database);
			string unique = name;
			for (int i = 2; db.Components.ContainsKey(unique); i++) unique = name + " " + i;
			Component component = type == "table" ? new Table(schema) : type == "database" ? new Database() : new Component();
			component.Type = type;
			if (properties != null) component.SetProperties(properties);
			db.Components[unique] = component;
			db.Modified = true;
			return unique;
		}

		public override long Run(long database, string text, long values)
		{
			Match match = Regex.Match(text ?? "", @"^\s*TABLE\s*\[([^\]]+)\]\s*$", RegexOptions.IgnoreCase);
			if (!match.Success) throw new ArgumentException("Can't run query: " + text);
			if (!Get<Database>(database).Components.TryGetValue(match.Groups[1].Value, out Component table) || !(table is Table))
				throw new ArgumentException("No table: " + match.Groups[1].Value);
			return Add(table);
		}

		public override long RunCompile(long database, string text, long values)
		{
			Run(database, text, values);
			return Add(new Command { Database = database, Text = text });
		}

		public override long RunCommand(long command, long values) => Run(Get<Command>(command).Database, Get<Command>(command).Text, values);

		// Tables

		public override int GetTableOpts(long table) => 31;

		public override long GetVersion(long table, string scope, long missing)
		{
			Table t = Get<Table>(table);
			if (scope == "VersionTable") return t.Version;
			if (scope == "VersionTableRecords") return t.Records.Count;
			if (scope == "VersionTableFields") return t.Fields.Count;
			return scope.StartsWith("VersionField.") && t.Fields.ContainsKey(scope.Substring(13)) ? t.FieldVersions[scope.Substring(13)] : missing;
		}

		public override void DesignTable(long table, Schema schema, string properties)
		{
			if (schema != null) Get<Table>(table).Design(schema);
			if (properties != null) Get<Table>(table).SetProperties(properties);
		}

		public override long Insert(long table, long values) => Get<Table>(table).Insert(Read(values)) == null ? -1 : 1;

		public override long InsertBatch(long table, long sequence) => Get<Sequence>(sequence).Records.Count(r => Get<Table>(table).Insert(r.Item1) != null);

		public override long InsertCaptureKeys(long table, long values, string index, long keys)
		{
			var record = Get<Table>(table).Insert(Read(values));
			if (record == null) return -1;
			Write(keys, record);
			return 1;
		}

		public override long Search(long table, string index, long keys, string[] fields)
		{
			Table t = Get<Table>(table);
			var records = index == null ? t.Records : t.Find(index, Read(keys));
			return NewSequence(t, records.Select(r => Tuple.Create(r, (Dictionary<string, object>)null)), fields, null);
		}

		/// <summary>
		/// A B-tree batch gives the records from the keys on, in the index's order ("searchreverse":
		/// down to the keys); an R-tree batch the records whose geom touches the key geom's box, or
		/// lies in it ("searchcontained"). The key a record was found for is its secondary value.
		/// </summary>
		public override long SearchBatch(long table, string index, long keys, string[] fields, long options)
		{
			Table t = Get<Table>(table);
			var key = Read(keys);
			var opts = Read(options);
			var indexFields = t.IndexFields(index);
			IEnumerable<Dictionary<string, object>> records;
			if (t.Schema.Indexes[index].Type == "rtree")
			{
				double[] box = Box(key[indexFields[0]] as Geom);
				bool contained = opts.ContainsKey("searchcontained");
				records = t.Records.Where(r => r[indexFields[0]] is Geom g && Inside(Box(g), box, contained));
			}
			else
			{
				bool reverse = opts.ContainsKey("searchreverse");
				records = t.Records.Where(r => Compare(r, key, indexFields) * (reverse ? -1 : 1) >= 0).OrderBy(r => r, Comparer<Dictionary<string, object>>.Create((a, b) => Compare(a, b, indexFields)));
				if (reverse) records = records.Reverse();
			}
			var sec = indexFields.ToDictionary(f => f, f => t.Fields[f]);
			return NewSequence(t, records.Select(r => Tuple.Create(r, key)), fields, sec);
		}

		static int Compare(Dictionary<string, object> a, Dictionary<string, object> b, List<string> fields)
		{
			foreach (string f in fields)
			{
				int c = Comparer<object>.Default.Compare(a.TryGetValue(f, out var x) ? x : null, b.TryGetValue(f, out var y) ? y : null);
				if (c != 0) return c;
			}
			return 0;
		}

		static double[] Box(Geom geom)
		{
			var coords = Enumerable.Range(0, geom.Coords.Count).Select(i => geom.Coords[i]).ToList();
			return new[] { coords.Min(p => p.X), coords.Min(p => p.Y), coords.Max(p => p.X), coords.Max(p => p.Y) };
		}

		static bool Inside(double[] a, double[] box, bool contained) => contained
			? a[0] >= box[0] && a[1] >= box[1] && a[2] <= box[2] && a[3] <= box[3]
			: a[0] <= box[2] && a[1] <= box[3] && a[2] >= box[0] && a[3] >= box[1];

		public override long Update(long table, string index, long keys, long values)
		{
			var changes = Read(values);
			var found = Get<Table>(table).Find(index, Read(keys));
			foreach (var record in found) Get<Table>(table).Update(record, changes);
			return found.Count == 0 ? -1 : found.Count;
		}

		public override long UpdateBatch(long table, string index, long sequence)
		{
			Table t = Get<Table>(table);
			var found = Get<Sequence>(sequence).Records.SelectMany(r => t.Find(index, r.Item1).Select(f => Tuple.Create(f, r.Item1))).ToList();
			foreach (var pair in found) t.Update(pair.Item1, pair.Item2);
			return found.Count == 0 ? -1 : found.Count;
		}

		public override long Delete(long table, string index, long keys) => Get<Table>(table).Delete(Get<Table>(table).Find(index, Read(keys)));

		public override long DeleteBatch(long table, string index, long sequence) =>
			Get<Table>(table).Delete(Get<Sequence>(sequence).Records.SelectMany(r => Get<Table>(table).Find(index, r.Item1)).Distinct().ToList());

		// Sequences

		long NewSequence(Table table, IEnumerable<Tuple<Dictionary<string, object>, Dictionary<string, object>>> records, string[] fields, Dictionary<string, Type> fieldsSec)
		{
			var names = fields ?? table.Fields.Keys.ToArray();
			var sequence = new Sequence
			{
				Fields = names.ToDictionary(f => f, f => table.Fields[f], StringComparer.OrdinalIgnoreCase),
				FieldsSec = fieldsSec ?? new Dictionary<string, Type>(),
				Records = records.Select(r => Tuple.Create(names.ToDictionary(f => f, f => r.Item1.TryGetValue(f, out var v) ? v : null, StringComparer.OrdinalIgnoreCase), r.Item2)).ToList()
			};
			return Add(sequence);
		}

		public override long GetSequenceFields(long sequence, bool secondary) =>
			Fields(secondary ? Get<Sequence>(sequence).FieldsSec : Get<Sequence>(sequence).Fields);

		/// <summary>The current record is the first; its values are written into the bound sets.</summary>
		public override void BindSequence(long sequence, long values, long valuesSec)
		{
			var first = Get<Sequence>(sequence).Records.FirstOrDefault();
			if (first == null) return;
			Write(values, first.Item1);
			if (first.Item2 != null) Write(valuesSec, first.Item2);
		}

		/// <summary>Takes the given fields from the primary and the secondary values of each record.</summary>
		public override long Recompose(long sequence, string[] fields, string[] fieldsSec)
		{
			Sequence s = Get<Sequence>(sequence);
			Func<string, Type> type = f => s.Fields.TryGetValue(f, out Type t) ? t : s.FieldsSec[f];
			Func<Tuple<Dictionary<string, object>, Dictionary<string, object>>, string[], Dictionary<string, object>> pick = (r, names) =>
				names?.ToDictionary(f => f, f => r.Item1.TryGetValue(f, out var v) ? v : r.Item2 != null && r.Item2.TryGetValue(f, out v) ? v : null, StringComparer.OrdinalIgnoreCase);
			return Add(new Sequence
			{
				Fields = (fields ?? new string[0]).ToDictionary(f => f, type, StringComparer.OrdinalIgnoreCase),
				FieldsSec = (fieldsSec ?? new string[0]).ToDictionary(f => f, type, StringComparer.OrdinalIgnoreCase),
				Records = s.Records.Select(r => Tuple.Create(pick(r, fields ?? new string[0]), pick(r, fieldsSec))).ToList()
			});
		}

		// Expressions: the host's query language is not part of the stand-in.

		public override long CreateExpression(long parser, string text, long source, out long target) =>
			throw new NotSupportedException("The stand-in host has no expression parser.");

		public override void EvaluateExpression(long expression, long source, long target) =>
			throw new NotSupportedException("The stand-in host has no expression parser.");

		// Geom builder: keeps each geom it is given, as its calls

		public override long CreateGeomBuilder() => Add(new List<string>());

		public override void StartGeom(long builder, int type, bool z) => Get<List<string>>(builder).Add("geom " + type + (z ? " z" : ""));

		public override void AddCoord(long builder, Point<double> coord) => Get<List<string>>(builder).Add("coord " + coord);

		public override void AddCoord3(long builder, Point3<double> coord) => Get<List<string>>(builder).Add("coord3 " + coord);

		public override void AddCurve(long builder, Curve curve) => Get<List<string>>(builder).Add(curve.GetType().Name + " " + string.Join(" ",
			curve.GetType().GetProperties().Select(p => p.GetValue(curve)).Select(v => v is Array a ? "[" + string.Join(",", a.Cast<object>()) + "]" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))));

		// The in-memory data

		public class Component
		{
			public string Type;
			public Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();

			public void SetProperties(string json)
			{
				foreach (var pair in Json.Deserialize<Dictionary<string, object>>(json)) Properties[pair.Key] = pair.Value;
			}

			/// <summary>All properties, or those named in the given set that the component has.</summary>
			public string GetProperties(string json) => Json.Serialize(json == null ? Properties
				: Json.Deserialize<Dictionary<string, object>>(json).Keys.Where(Properties.ContainsKey).ToDictionary(k => k, k => Properties[k]));
		}

		public class Database : Component
		{
			public const int CurrentVersion = 2;
			public string Technology = "", Connection = "", Path;
			public bool Modified, ReadOnly;
			public int Version = 1;
			public Dictionary<string, Component> Components = new Dictionary<string, Component>(StringComparer.OrdinalIgnoreCase);
		}

		public class Command
		{
			public long Database;
			public string Text;
		}

		public class Sequence
		{
			public Dictionary<string, Type> Fields, FieldsSec;
			public List<Tuple<Dictionary<string, object>, Dictionary<string, object>>> Records;
		}

		public class Table : Component
		{
			public Schema Schema;
			public Dictionary<string, Type> Fields = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
			public Dictionary<string, long> FieldVersions = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
			public List<Dictionary<string, object>> Records = new List<Dictionary<string, object>>();
			public long Version;

			public Table(Schema schema) => Design(schema);

			public void Design(Schema schema)
			{
				Schema = schema;
				Fields.Clear();
				foreach (Schema.Field field in schema.Fields)
				{
					Fields[field.Name] = field.TypeClr;
					FieldVersions[field.Name] = FieldVersions.TryGetValue(field.Name, out long v) ? v + 1 : 0;
				}
				Version++;
			}

			public List<string> IndexFields(string index) => Schema.Indexes[index].Fields.Select(f => f.Name).ToList();

			public List<Dictionary<string, object>> Find(string index, Dictionary<string, object> keys) =>
				Records.Where(r => IndexFields(index).All(f => keys.TryGetValue(f, out var k) && Equals(k, r.TryGetValue(f, out var v) ? v : null))).ToList();

			/// <summary>
			/// Adds a record; a missing integer field of a btree index takes the next free number.
			/// A record whose btree index fields repeat another's is refused (null).
			/// </summary>
			public Dictionary<string, object> Insert(Dictionary<string, object> values)
			{
				var record = Fields.Keys.ToDictionary(f => f, f => values.TryGetValue(f, out var v) ? v : null, StringComparer.OrdinalIgnoreCase);
				foreach (Schema.Index index in Schema.Indexes)
				{
					if (index.Type != "btree") continue;
					var fields = IndexFields(index.Name);
					foreach (string f in fields.Where(f => record[f] == null && Fields[f] == typeof(long)))
						record[f] = Records.Select(r => (long?)r[f] ?? 0).DefaultIfEmpty(0).Max() + 1;
					if (Find(index.Name, record).Count > 0) return null;
				}
				Records.Add(record);
				Version++;
				return record;
			}

			public void Update(Dictionary<string, object> record, Dictionary<string, object> values)
			{
				foreach (var pair in values) if (Fields.ContainsKey(pair.Key)) record[pair.Key] = pair.Value;
				Version++;
			}

			public long Delete(List<Dictionary<string, object>> records)
			{
				foreach (var record in records) Records.Remove(record);
				Version++;
				return records.Count == 0 ? -1 : records.Count;
			}
		}
	}
}
