/*
 * Exercises the scripting API end to end by building C# script bodies as strings, which Script
 * wraps in a Script class and Program.RunScript compiles and runs. The Check helper compiled into
 * every script throws with a label on the first failed condition, so the host answers with that
 * message instead of "ok", and Ok hands it to Assert.True as the failure text. Tables is shared
 * setup spliced in front of the database and table bodies. Geoms is a separate script class whose
 * static functions Program.RunFunction calls with typed arguments written as name:type=value.
 */
using System;
using System.Linq;
using Host;
using Xunit;

/// <summary>The script API, each job from a C# script that the stand-in host runs.</summary>
public class ApiTests
{
	/// <summary>
	/// The body is spliced inside Main after app is bound to Callaren.Application, so every body
	/// can use app and Check. The host assigns the context to the public static Callaren field
	/// before Main runs, which is what makes Callaren.Application reachable.
	/// </summary>
	static string Script(string body) => Program.RunScript("c#",
		"using System; using Callaren; public class Script { public static Callaren.Context Callaren; " +
		"static void Check(bool c, string m) { if (!c) throw new Exception(\"check failed: \" + m); } " +
		"public static void Main() { var app = Callaren.Application; " + body + " } }");

	static void Ok(string body)
	{
		string result = Script(body);
		// RunScript answers "ok" when Main returns normally, and otherwise gives an error text
		// such as "check failed: point", which becomes the assertion message.
		Assert.True(result == "ok", result);
	}

	[Fact]
	public void Application()
	{
		// Points print as bracketed comma lists. CreatePointObj with one coordinate fills Y with
		// 0, CreatePoint3Obj with two fills Z with 0, and the file name "a.csv" maps to technology
		// "csv".
		Ok(
			"Check(app.CreatePoint(1, 2).ToString() == \"[1,2]\", \"point\"); " +
			"Check(app.CreatePointObj(5).ToString() == \"[5,0]\", \"pointobj\"); " +
			"Check(app.CreatePoint3Obj(1, 2).ToString() == \"[1,2,0]\", \"point3obj\"); " +
			"Check(app.GetTechnologyForFile(\"a.csv\", false) == \"csv\", \"tech\"); ");
	}

	[Fact]
	public void ValueSetAndValue()
	{
		// Value names are case-insensitive: FindValue("a") finds "A" at index 0 and v["b"] reads
		// "B". Adding "a" again throws InvalidOperationException and an empty name throws
		// ArgumentNullException. An int literal gets type "int32" and a point object reports
		// Point<double>. CreateCopy(false) keeps names and types but drops data, CreateCopy(true)
		// keeps data, and a locked set rejects AddValue with NotSupportedException.
		Ok(
			"var v = app.CreateValueSet(); " +
			"v.AddValue(\"A\", 1); v.AddValueType(\"B\", \"text\"); v.AddValueObj(\"P\", app.CreatePointObj(1, 2)); " +
			"Check(v.Count == 3 && v.FindValue(\"a\") == 0 && v[\"b\"].Type == \"text\" && v[\"P\"].TypeClr == typeof(Point<double>), \"vs \" + v[\"P\"].TypeClr + v[\"b\"].Type); " +
			"Check(v[\"A\"].Type == \"int32\", \"type \" + v[\"A\"].Type); " +
			"try { v.AddValue(\"a\", 2); Check(false, \"dup\"); } catch (InvalidOperationException) { } " +
			"try { v.AddValue(\"\", 2); Check(false, \"empty\"); } catch (ArgumentNullException) { } " +
			"var c = v.CreateCopy(false); Check(c[\"A\"].Data == null && c[\"B\"].Type == \"text\" && v.CreateCopy(true)[\"A\"].Data.Equals(1), \"copy\"); " +
			"var l = v.CreateLocked(); try { l.AddValue(\"Z\", 1); Check(false, \"locked\"); } catch (NotSupportedException) { } " +
			"v.DeleteValue(\"A\"); Check(!v.HasValue(\"A\"), \"delete\"); ");
	}

	/// <summary>
	/// The de-DE block switches the thread culture, which writes decimals with a comma, and checks
	/// that numbers still read back as "0.75" and "0.5" and serialize as
	/// {"Scale":50000,"Opacity":0.75} and parse back to equal text. The finally restores the
	/// culture so later code on the thread keeps its own.
	/// </summary>
	[Fact]
	public void PropertySet()
	{
		// Every value is stored as text: a null object reads back as "0", and a nested set reads
		// back as JSON. CreatePropertySetParse with true restores escaped quotes, numbers,
		// booleans, points and nested sets from that JSON. Strict parsing rejects a JSON null with
		// ArgumentException, while lenient parsing keeps a mixed array as its JSON text.
		Ok(
			"var p = app.CreatePropertySet(); " +
			"p.SetProperty(\"s\", \"x\\\"y\"); p.SetProperty(\"n\", 1.5); p.SetProperty(\"b\", true); p.SetProperty(\"pt\", (object)app.CreatePointObj(1, 2)); " +
			"var q = app.CreatePropertySet(); q.SetProperty(\"inner\", \"i\"); p.SetProperty(\"set\", q); " +
			"p.SetProperty(\"none\", (object)null); Check(p.GetProperty(\"none\") == \"0\", \"null \" + p.GetProperty(\"none\")); " +
			"var w = app.CreatePropertySet(); w.SetProperty(\"p\", p); var back = app.CreatePropertySetParse(w.GetProperty(\"p\"), true); " +
			"Check(back.GetProperty(\"s\") == \"x\\\"y\" && back.GetProperty(\"n\") == \"1.5\" && back.GetProperty(\"b\") == \"true\" && back.GetProperty(\"pt\") == \"[1,2]\" && app.CreatePropertySetParse(back.GetProperty(\"set\")).GetProperty(\"inner\") == \"i\", \"json\"); " +
			"var parsed = app.CreatePropertySetParse(\"{\\\"s\\\":\\\"x\\\",\\\"n\\\":1.5,\\\"b\\\":true,\\\"pt\\\":[1,2],\\\"set\\\":{\\\"inner\\\":\\\"i\\\"}}\", true); " +
			"Check(parsed.GetProperty(\"n\") == \"1.5\" && parsed.GetProperty(\"pt\") == \"[1,2]\" && parsed.GetProperty(\"set\") == \"{\\\"inner\\\":\\\"i\\\"}\", \"parse \" + parsed.GetProperty(\"set\")); " +
			"try { app.CreatePropertySetParse(\"{\\\"a\\\":null}\", true); Check(false, \"strict\"); } catch (ArgumentException) { } " +
			"Check(app.CreatePropertySetParse(\"{\\\"a\\\":[1,\\\"x\\\"]}\", false).GetProperty(\"a\") == \"[1,\\\"x\\\"]\", \"lenient\"); " +
			"var culture = System.Threading.Thread.CurrentThread.CurrentCulture; System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(\"de-DE\"); " +
			"try { var d = app.CreatePropertySet(); d.SetProperty(\"Scale\", 50000); d.SetProperty(\"Opacity\", 0.75); var o = app.CreatePropertySet(); o.SetProperty(\"d\", d); " +
			"o.SetProperty(\"h\", (object)0.5); Check(d.GetProperty(\"Opacity\") == \"0.75\" && o.GetProperty(\"h\") == \"0.5\", \"de-DE data \" + d.GetProperty(\"Opacity\") + o.GetProperty(\"h\")); " +
			"Check(o.GetProperty(\"d\") == \"{\\\"Scale\\\":50000,\\\"Opacity\\\":0.75}\", \"de-DE \" + o.GetProperty(\"d\")); " +
			"var dd = app.CreatePropertySetParse(o.GetProperty(\"d\"), true); Check(dd.GetProperty(\"Scale\") == d.GetProperty(\"Scale\") && dd.GetProperty(\"Opacity\") == d.GetProperty(\"Opacity\"), \"de-DE back\"); " +
			"} finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; } ");
	}

	[Fact]
	public void Schema()
	{
		// Field, index and constraint names share one case-insensitive namespace. "NAME" clashes
		// with "Name", and index "positive" clashes with constraint "Positive", each with
		// InvalidOperationException. An unknown type name throws ArgumentException and an empty
		// constraint name throws ArgumentNullException. A field type can be a name or a CLR type,
		// so typeof(string) reads back as "text" and "int64" as long. Collation and descending
		// order are set on an index field after AddIndex and read back.
		Ok(
			"var s = app.CreateSchema(); " +
			"s.AddField(\"mfd_id\", \"int64\"); s.AddField(\"Name\", typeof(string)); s.AddField(\"Geom\", \"geom\"); " +
			"s.AddFieldComputed(\"Calc\", \"float64\", \"mfd_id * 2\"); " +
			"s.AddIndex(\"mfd_id_x\", \"btree\", \"mfd_id\"); s.AddIndex(\"Geom_x\", \"rtree\", \"Geom\"); " +
			"s.Indexes[\"mfd_id_x\"].Fields[0].Collation = \"en-US\"; s.Indexes[\"mfd_id_x\"].Fields[0].Descending = true; " +
			"Check(s.Indexes[\"mfd_id_x\"].Fields[0].Collation == \"en-US\" && s.Indexes[\"mfd_id_x\"].Fields[0].Descending, \"collation\"); " +
			"try { s.AddField(\"NAME\", \"text\"); Check(false, \"dupfield\"); } catch (InvalidOperationException) { } " +
			"try { s.AddField(\"X\", \"nonsense\"); Check(false, \"type\"); } catch (ArgumentException) { } " +
			"s.AddConstraint(\"Positive\", \"mfd_id > 0\"); " +
			"try { s.AddIndex(\"positive\", \"btree\"); Check(false, \"namespace\"); } catch (InvalidOperationException) { } " +
			"try { s.AddConstraint(\"\", \"x\"); Check(false, \"empty\"); } catch (ArgumentNullException) { } " +
			"Check(s.Constraints[\"positive\"].Expression == \"mfd_id > 0\" && s.Fields[\"Calc\"].Expression == \"mfd_id * 2\" && s.Fields[\"name\"].Type == \"text\" " +
			"&& s.Fields[\"mfd_id\"].TypeClr == typeof(long) && s.Indexes[\"Geom_x\"].Type == \"rtree\" && s.Indexes[\"mfd_id_x\"].Fields[0].Collation != \"binary\", \"read back\"); ");
	}

	/// <summary>
	/// A fresh database reports technology "callaren" and is writable and runnable. Table T gets a
	/// keyed mfd_id, a name and an rtree-indexed geometry. Inserting under the taken name T returns
	/// the unique name "T 2", which later bodies open as a second table; each body starting with
	/// this text gets its own db and s.
	/// </summary>
	const string Tables =
		"var db = app.CreateDatabase(); " +
		"Check(db.Technology == \"callaren\" && db.CanInsert && db.CanRun && !db.IsReadOnly, \"db \" + db.Technology); " +
		"var s = app.CreateSchema(); " +
		"s.AddField(\"mfd_id\", \"int64\"); s.AddField(\"Name\", \"text\"); s.AddField(\"Geom\", \"geom\"); " +
		"s.AddIndex(\"mfd_id_x\", \"btree\", \"mfd_id\"); s.AddIndex(\"Geom_x\", \"rtree\", \"Geom\"); " +
		"Check(db.Insert(\"T\", \"table\", s) == \"T\", \"insert\"); " +
		"Check(db.Insert(\"T\", \"table\", s) == \"T 2\", \"insert2\"); ";

	[Fact]
	public void Database()
	{
		// A database item inserted under a name is reachable by GetChild, which returns null for
		// an unknown name, and the property set on T is its only one. The compiled command sees
		// the row inserted through the earlier table, while "SELECT 1" throws ArgumentException.
		// Saving clears both save-needed flags and writes item names such as "T 2" to the file.
		// Migrate is allowed once. The export starts with a header of field names, then the row
		// whose mfd_id 1 was assigned by the insert.
		Ok(
			Tables +
			"db.Insert(\"Child\", \"database\"); " +
			"Check(db.GetChild(\"Child\") != null && db.GetChild(\"Nope\") == null, \"child\"); " +
			"db.SetProperty(\"T\", \"Color\", \"red\"); " +
			"Check(db.GetProperty(\"T\", \"Color\") == \"red\" && db.GetProperties(\"T\").Count == 1, \"props\"); " +
			"var tb = db.Run(\"TABLE [T]\"); var vb = app.CreateValueSet(); vb.AddValue(\"Name\", \"b\"); tb.Insert(vb); " +
			"var cmd = db.RunCompile(\"TABLE [T]\"); " +
			"Check(cmd.Run().SearchAll(new[] { \"Name\" }).GetValues()[\"Name\"].Data.Equals(\"b\"), \"command\"); " +
			"try { db.Run(\"SELECT 1\"); Check(false, \"bad run\"); } catch (ArgumentException) { } " +
			"string path = System.IO.Path.GetTempFileName(); " +
			"Check(db.IsSaveNeeded && db.IsSaveAsNeeded, \"saveneeded\"); " +
			"db.Save(path); " +
			"Check(!db.IsSaveNeeded && !db.IsSaveAsNeeded && System.IO.File.ReadAllText(path).Contains(\"T 2\"), \"save\"); " +
			"Check(db.CanMigrate, \"canmigrate\"); db.Migrate(); Check(!db.CanMigrate, \"migrated\"); db.Refresh(); db.SaveCompact(); " +
			"string csv = System.IO.Path.GetTempPath() + \"t.csv\"; " +
			"db.ExportFile(\"T\", csv); " +
			"Check(System.IO.File.ReadAllText(csv).Replace(\"\\r\", \"\").StartsWith(\"mfd_id,Name,Geom\\n1,b,\"), \"export\"); ");
	}

	/// <summary>
	/// After the key checks, versions are traced: deleting a row raises the VersionTable scope by
	/// exactly one, and redesigning with the added field gives Extra field version 0 while Name
	/// reports 1.
	/// </summary>
	[Fact]
	public void TableAndSequence()
	{
		// The inserts give only Name, so mfd_id is assigned in order: the first row gets 1, and
		// InsertCaptureKeys writes the second row's key 2 into keys through mfd_id_x. Update and
		// Delete return the rows touched, and key 9 with no row gives a negative count rather than
		// 0. SearchBatchBTree with keys finds row 2 in both primary and secondary values, and
		// Recompose moves Name to primary and keeps mfd_id secondary. InsertBatch copies both rows
		// into T 2. UpdateBatch goes negative for a batch without the key field, and a set from
		// CreateLocked inserts a row whose Name reads back null.
		Ok(
			Tables +
			"var t = db.Run(\"TABLE [T]\"); " +
			"Check(t.CanInsert && t.CanGetVersions, \"table can\"); " +
			"var v = app.CreateValueSet(); v.AddValue(\"Name\", \"a\"); " +
			"Check(t.Insert(v) == 1, \"tins\"); " +
			"var keys = app.CreateValueSet(); keys.AddValueType(\"mfd_id\", \"int64\"); " +
			"var v2 = app.CreateValueSet(); v2.AddValue(\"Name\", \"b\"); " +
			"Check(t.InsertCaptureKeys(v2, \"mfd_id_x\", keys) == 1 && (long)keys[\"mfd_id\"].Data == 2, \"capture \" + keys[\"mfd_id\"].Data); " +
			"var k1 = app.CreateValueSet(); k1.AddValue(\"mfd_id\", 1L); " +
			"var found = t.Search(\"mfd_id_x\", k1, new[] { \"Name\" }); " +
			"Check((string)found.GetValues()[\"Name\"].Data == \"a\", \"search\"); " +
			"var all = t.SearchAll(new[] { \"mfd_id\", \"Name\" }); " +
			"Check(all.GetValues()[\"mfd_id\"].Data.Equals(1L), \"searchall\"); " +
			"var upd = app.CreateValueSet(); upd.AddValue(\"Name\", \"A\"); " +
			"Check(t.Update(\"mfd_id_x\", k1, upd) == 1, \"update\"); " +
			"var k9 = app.CreateValueSet(); k9.AddValue(\"mfd_id\", 9L); " +
			"Check(t.Update(\"mfd_id_x\", k9, upd) < 0 && t.Delete(\"mfd_id_x\", k9) < 0, \"nomatch\"); " +
			"var batch = t.SearchBatchBTree(\"mfd_id_x\", keys, new[] { \"mfd_id\", \"Name\" }, false); " +
			"Check(batch.GetValues()[\"mfd_id\"].Data.Equals(2L) && batch.GetValuesSec()[\"mfd_id\"].Data.Equals(2L), \"btree \" + batch.GetValues()[\"mfd_id\"].Data); " +
			"var re = batch.Recompose(new[] { \"Name\" }, \"mfd_id\"); " +
			"Check((string)re.GetValues()[\"Name\"].Data == \"b\" && re.GetValuesSec()[\"mfd_id\"].Data.Equals(2L), \"recompose\"); " +
			"var t2 = db.Run(\"TABLE [T 2]\"); " +
			"Check(t2.InsertBatch(all) == 2 && t2.SearchAll(new[] { \"Name\" }).GetValues()[\"Name\"].Data.Equals(\"a\"), \"insertbatch\"); " +
			"Check(t.UpdateBatch(\"mfd_id_x\", all) == 2 && t.UpdateBatch(\"mfd_id_x\", t2.SearchAll(new[] { \"Name\" })) < 0, \"updatebatch\"); " +
			"Check(t2.DeleteBatch(\"mfd_id_x\", all) == 2, \"deletebatch\"); " +
			"Check(t2.Insert(v.CreateLocked()) == 1 && t2.SearchAll(new[] { \"Name\" }).GetValues()[\"Name\"].Data == null, \"locked copy\"); " +
			"long version = t.GetVersionScope(\"VersionTable\"); " +
			"Check(t.Delete(\"mfd_id_x\", k1) == 1 && t.GetVersionScope(\"VersionTable\") == version + 1, \"delete version\"); " +
			"s.AddField(\"Extra\", \"int32\"); t.Design(s); " +
			"Check(t.GetVersionField(\"Extra\") == 0 && t.GetVersionField(\"Name\") == 1, \"design\"); ");
	}

	[Fact]
	public void TileBuilderAndTile()
	{
		// Pixels are indexed [x, y], with x below Width and y below Height. A 3x2 tile accepts [2,
		// 1] but rejects x 3 or y 2 with ArgumentOutOfRangeException. Pixels is typed by the
		// element type, here PixelSet<int>, while PixelObjs converts, so 5.0 is stored as int 5. A
		// Point3<float> tile reports "float32x3". StartTileCopy begins from an existing tile's
		// size and pixels, and EndTile returns the tile once, then null when no tile is started.
		Ok(
			"var b = app.CreateTileBuilder(); " +
			"b.StartTile(3, 2, \"int32\"); " +
			"Check(b.Type == \"int32\" && b.TypeClr == typeof(int), \"type\"); " +
			"((TileBuilder.PixelSet<int>)b.Pixels)[2, 1] = 7; " +
			"b.PixelObjs[0, 1] = 5.0; " +
			"b.PixelMissingMasks[1, 0] = true; " +
			"try { b.PixelObjs[3, 0] = 1; Check(false, \"range\"); } catch (ArgumentOutOfRangeException) { } " +
			"var t = b.EndTile(); " +
			"Check(t.Width == 3 && t.Height == 2 && t.Type == \"int32\" && (int)t.PixelObjs[2, 1] == 7 && (int)t.PixelObjs[0, 1] == 5 && t.PixelMissingMasks[1, 0] && !t.PixelMissingMasks[0, 0], \"tile\"); " +
			"try { var x = t.PixelObjs[0, 2]; Check(false, \"range2\"); } catch (ArgumentOutOfRangeException) { } " +
			"b.StartTile(1, 1, typeof(Point3<float>)); " +
			"b.PixelObjs[0, 0] = app.CreatePoint3Obj(1, 2, 3); " +
			"var t3 = b.EndTile(); " +
			"Check(t3.Type == \"float32x3\" && ((Tile.PixelSet<Point3<float>>)t3.Pixels)[0, 0].Z == 3f && t3.PixelObjs[0, 0].ToString() == \"[1,2,3]\", \"point3 \" + t3.Type); " +
			"b.StartTileCopy(t); " +
			"Check(b.Width == 3 && (int)b.PixelObjs[2, 1] == 7, \"copy\"); " +
			"Check(b.EndTile().GetBytes().Length == t.GetBytes().Length && b.EndTile() == null, \"end\"); " +
			"try { b.StartTile(1, 1, \"nonsense\"); Check(false, \"badtype\"); } catch (ArgumentException) { } ");
	}

	[Fact]
	public void GeomBuilderHandsEachPartToTheHost()
	{
		// The host records each builder call as one text line, checked below in order.
		// StartGeomLine records "geom 2", StartGeomArea3 records "geom 3 z" and StartGeom("point")
		// records "geom 1". An unknown type name records -1 instead of throwing, and a true second
		// argument appends z.
		Ok(
			"var g = app.CreateGeomBuilder(); " +
			"g.StartGeomLine(); g.AddCoord(app.CreatePointObj(0, 0)); g.AddCurveCircle(app.CreatePointObj(1, 1)); " +
			"g.AddCurveEllipse(app.CreatePointObj(2, 0), app.CreatePointObj(1, 0), 1, 0); " +
			"g.AddCurveSpline(2, new object[] { app.CreatePointObj(0, 0), app.CreatePointObj(1, 1) }, new object[] { 1.0, 1.0 }, new object[] { 0.0, 1.0 }); " +
			"g.StartGeomArea3(); g.AddCoord3(app.CreatePoint3Obj(0, 0, 1)); g.AddCurveCircle3(app.CreatePoint3Obj(1, 1, 1)); " +
			"g.AddCurveEllipse3(app.CreatePoint3Obj(2, 0, 1), app.CreatePoint3Obj(1, 0, 1), 1, 0.5); " +
			"g.AddCurveSpline3(3, new[] { new Point3<double>(0, 0, 0) }, new[] { 1.0 }, new[] { 0.0 }); " +
			"g.StartGeom(\"point\", false); g.StartGeom(\"bogus\", true); ");
		// The recorded calls sit as a List<string> among Engine.Objects, and the last such list is
		// taken as the one this script produced.
		var calls = Program.Engine.Objects.Values.OfType<System.Collections.Generic.List<string>>().Last();
		// Numbers print in their shortest form, so 1.0 prints as 1 while 0.5 stays 0.5, and a
		// spline's control points print as a nested list.
		Assert.Equal(new[] { "geom 2", "coord [0,0]", "CurveCircle [1,1]", "CurveEllipse [2,0] [1,0] 1 0", "CurveSpline 2 [[0,0],[1,1]] [1,1] [0,1]",
			"geom 3 z", "coord3 [0,0,1]", "CurveCircle3 [1,1,1]", "CurveEllipse3 [2,0,1] [1,0,1] 1 0.5", "CurveSpline3 3 [[0,0,0]] [1] [0]", "geom 1", "geom -1 z" }, calls);
	}

	/// <summary>
	/// G renders a geometry as its type and options, then each branch's begin-end coordinate range
	/// with that branch's first coordinate, then the second 3D coordinate when Z is present, and
	/// each curve as circle with its coordinate or a dash. Reading Coords at Count must throw,
	/// which appends " out". R stores a geometry in a fresh rtree-indexed table and searches by the
	/// same geometry. T searches with another key geometry through the thin variant. Both give 1
	/// when a row comes back and 0 otherwise.
	/// </summary>
	const string Geoms = "using System; using Callaren; public class F { " +
		"public static string G(Geom g) { string r = g.Type + \" \" + g.Opts; " +
		"for (int i = 0; i < g.Branches.Count; i++) r += \" \" + g.Branches[i].Begin + \"-\" + g.Branches[i].End + \":\" + g.Branches[i].Coords[0]; " +
		"if (g.HasZ) r += \" z\" + g.Coord3s[1]; " +
		"if (g.HasCurves) for (int i = 0; i < g.Curves.Count; i++) r += \" \" + (g.Curves[i] is CurveCircle c ? \"circle\" + c.Coord : \"-\"); " +
		"try { var x = g.Coords[g.Coords.Count]; } catch (ArgumentOutOfRangeException) { r += \" out\"; } return r; } " +
		"static Table Stored(Geom g) { var app = Callaren.Application; var db = app.CreateDatabase(); var s = app.CreateSchema(); " +
		"s.AddField(\"Geom\", \"geom\"); s.AddIndex(\"Geom_x\", \"rtree\", \"Geom\"); var t = db.Run(\"TABLE [\" + db.Insert(\"T\", \"table\", s) + \"]\"); " +
		"t.Insert(Key(g)); return t; } " +
		"static ValueSet Key(Geom g) { var v = Callaren.Application.CreateValueSet(); v.AddValue(\"Geom\", g); return v; } " +
		"public static long R(Geom g) { return Stored(g).SearchBatchRTree(\"Geom_x\", Key(g), new[] { \"Geom\" }, true).GetValues()[\"Geom\"].Data == null ? 0 : 1; } " +
		"public static long T(Geom g, Geom k) { return Stored(g).SearchBatchRTreeThin(\"Geom_x\", Key(k), new[] { \"Geom\" }, false, 4, 0, false).GetValues()[\"Geom\"].Data == null ? 0 : 1; } " +
		"public static Callaren.Context Callaren; }";

	/// <summary>
	/// Each case passes a base64 geometry as g and expects G's text. One branch's End equals the
	/// next one's Begin, so 0-2 and 2-4 cover four coordinates.
	/// </summary>
	[Theory]
	[InlineData("AQAAAAEAAAABAAAAAQAAAAAAAAAAAPA/AAAAAAAAAEA=", "point 1 0-1:[1,2] out")]
	[InlineData("AgAAAAIAAAACAAAABAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA8D8AAAAAAADwPwAAAAAAAABAAAAAAAAAAEAAAAAAAAAIQAAAAAAAAAhA", "line 2 0-2:[0,0] 2-4:[2,2] out")]
	[InlineData("IwAAAAEAAAADAAAAAwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAADwPwAAAAAAAAAAAAAAAAAA8D8AAAAAAADwPwAAAAAAABRAAAAAAAAAGEAAAAAAAAAcQA==", "area 35 0-3:[0,0] z[1,0,6] out")]
	[InlineData("EgAAAAEAAAADAAAAAwAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAADwPwAAAAAAAPA/AAAAAAAAAEAAAAAAAAAAAP////8AAAAA/////xEAAAABAAAAAAAA8D8AAAAAAAD4Pw==", "line 18 0-3:[0,0] - circle[1,1.5] - out")]
	public void GeomReadsBackWhatTheHostHandsIn(string geom, string expected)
	{
		// RunFunction answers "name = value" for the single declared result, here r:text.
		Assert.Equal("r = " + expected, Program.RunFunction("c#", Geoms, "F.G", "g:geom=" + geom, "r:text"));
	}

	[Fact]
	public void RTreeBatchSearchFindsTheGeom()
	{
		// Searching by the same line finds the stored row, giving 1.
		Assert.Equal("r = 1", Program.RunFunction("c#", Geoms, "F.R", "g:geom=AgAAAAIAAAACAAAABAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA8D8AAAAAAADwPwAAAAAAAABAAAAAAAAAAEAAAAAAAAAIQAAAAAAAAAhA", "r:int64"));
		// The thin search with the point key and these arguments returns no row, giving 0.
		Assert.Equal("r = 0", Program.RunFunction("c#", Geoms, "F.T", "g:geom=AgAAAAIAAAACAAAABAAAAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA8D8AAAAAAADwPwAAAAAAAABAAAAAAAAAAEAAAAAAAAAIQAAAAAAAAAhA;k:geom=AQAAAAEAAAABAAAAAQAAAAAAAAAAAPA/AAAAAAAAAEA=", "r:int64"));
	}
}
