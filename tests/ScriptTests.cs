/*
 * Runs scripts through the host's Program entry points and checks the text each answers with.
 * Success gives "ok", a failed compile gives "not compiled: " plus a message, and an entry point
 * or arguments that do not fit give "Can't run script, ...". Functions take semicolon-separated
 * name:type=value parameters and a result spec and answer "r = value". Sessions read lines from a
 * reader and write each result to a writer.
 */
using System.IO;
using Host;
using Xunit;

public class ScriptTests
{
	static string Run(string lang, string code) => Program.RunScript(lang, code);

	[Fact]
	public void CSharpScriptReachesApplication()
	{
		string path = Path.GetTempFileName();
		// The script returns no value, so it writes the point's text to a temporary file that the
		// test reads back.
		string code = "public class Script { public static Callaren.Context Callaren; public static void Main() { System.IO.File.WriteAllText(@\"" + path + "\", Callaren.Application.CreatePointObj(1, 2).ToString()); } }";
		Assert.Equal("ok", Run("c#", code));
		Assert.Equal("[1,2]", File.ReadAllText(path));
	}

	[Fact]
	public void CSharpErrorsComeBackAsText()
	{
		// Compile errors carry [line:column] of the error. A missing Script class and a Script
		// without Main are told apart in the message.
		Assert.Matches(@"^not compiled: \[1:\d+\] .+", Run("c#", "class Script { static void Main() { int x = ; } }"));
		Assert.Equal("Can't run script, no entry point (Script).", Run("c#", "class Other { }"));
		Assert.Equal("Can't run script, no entry point (Script.Main).", Run("c#", "class Script { }"));
	}

	[Fact]
	public void ReferenceCommentsResolveThroughAliases()
	{
		// A "// $reference:" comment adds that assembly to the compilation; without it the same
		// code fails to compile.
		string code = "// $reference: Microsoft.Scripting.dll\npublic class Script { public static void Main() { new Microsoft.Scripting.SourceSpan(); } }";
		Assert.Equal("ok", Run("c#", code));
		Assert.StartsWith("not compiled:", Run("c#", code.Replace("// $reference: Microsoft.Scripting.dll", "")));
	}

	[Fact]
	public void AssemblyScriptsRunAndAreTold()
	{
		string dll = Path.Combine(Path.GetTempPath(), "script-asm.dll");
		var provider = System.CodeDom.Compiler.CodeDomProvider.CreateProvider("c#");
		var parameters = new System.CodeDom.Compiler.CompilerParameters(new[] { typeof(Callaren.ValueSet).Assembly.Location }, dll);
		// Main throws unless the host assigned the Callaren field before calling it, so "ok"
		// proves the context was set.
		provider.CompileAssemblyFromSource(parameters, "public class Script { public static Callaren.Context Callaren; public static void Main() { if (Callaren == null) throw new System.Exception(\"no context\"); } }");
		// An assembly with a Script class gets "script: True" before its run result, while the
		// API's own assembly gets "script: False".
		Assert.Equal("script: True\nok", Program.RunAssembly(dll));
		Assert.StartsWith("script: False", Program.RunAssembly(typeof(Callaren.ValueSet).Assembly.Location));
	}

	const string Functions = "public class F { public static double Add(double a, double b) { return a + b; } public static Callaren.Point<double> Mid(Callaren.Point<double> a, Callaren.Point<double> b) { return new Callaren.Point<double>((a.X + b.X) / 2, (a.Y + b.Y) / 2); } }";

	[Fact]
	public void ScriptFunctionsEvaluateInHostContexts()
	{
		// The same parameter text reaches a C# static method or a Python function, and float64x2
		// values are written as [x,y] and map to Point<double>.
		Assert.Equal("r = 3.5", Program.RunFunction("c#", Functions, "F.Add", "a:float64=1.5;b:float64=2", "r:float64"));
		Assert.Equal("r = [1,2]", Program.RunFunction("c#", Functions, "F.Mid", "a:float64x2=[0,0];b:float64x2=[2,4]", "r:float64x2"));
		Assert.Equal("r = 3.5", Program.RunFunction("ironpython", "def add(a, b):\n    return a + b\n", "add", "a:float64=1.5;b:float64=2", "r:float64"));
	}

	[Fact]
	public void ScriptFunctionEntryErrors()
	{
		// Each mismatch comes back as text rather than an exception: too few arguments, int32
		// where float64 is declared, an unknown method, and two declared results for one return
		// value.
		Assert.Equal("Can't run script, wrong number of parameters (F.Add).", Program.RunFunction("c#", Functions, "F.Add", "a:float64=1", "r:float64"));
		Assert.Equal("Can't run script, type mismatch (F.Add).", Program.RunFunction("c#", Functions, "F.Add", "a:float64=1;b:int32=2", "r:float64"));
		Assert.Equal("Can't run script, no entry point (F.Nope).", Program.RunFunction("c#", Functions, "F.Nope", "", "r:float64"));
		Assert.Equal("Expression should return single value.", Program.RunFunction("c#", Functions, "F.Add", "", "r:float64;s:float64"));
		// Python reports an unknown function with its name in quotes.
		Assert.Contains("'nope'", Program.RunFunction("ironpython", "x = 1", "nope", "", "r:float64"));
	}

	/// <summary>
	/// Each value goes through a Python identity function and must come back as the same text, so
	/// parsing and formatting for every listed type round-trip.
	/// </summary>
	[Theory]
	[InlineData("text", "abc")]
	[InlineData("boolean", "True")]
	[InlineData("datetime", "2024-05-06T07:08:09")]
	[InlineData("uuid", "0f8fad5b-d9cb-469f-a165-70867728950e")]
	[InlineData("int8", "-5")]
	[InlineData("uint64", "18446744073709551615")]
	[InlineData("float32", "1.5")]
	[InlineData("int16x3", "[1,-2,3]")]
	[InlineData("binary", "AQID")]
	[InlineData("geom", "AQAAAAEAAAABAAAAAQAAAAAAAAAAAPA/AAAAAAAAAEA=")]
	[InlineData("tile", "AQAAAAEAAAAKAAAAAAcAAAA=")]
	[InlineData("geomwkb", "AQID")]
	[InlineData("table", "BQAAAAAAAAA=")]
	public void ValuesCrossBothWays(string type, string value)
	{
		Assert.Equal("r = " + value, Program.RunFunction("ironpython", "def same(v):\n    return v\n", "same", "v:" + type + "=" + value, "r:" + type));
	}

	[Fact]
	public void IronPythonScriptSeesCallaren()
	{
		// Backslashes become forward slashes so the path can sit in a Python string literal
		// without acting as escapes.
		string path = Path.GetTempFileName().Replace('\\', '/');
		Assert.Equal("ok", Run("ironpython", "f = open('" + path + "', 'w'); f.write(str(Callaren.Application.CreatePointObj(3, 4))); f.close()"));
		Assert.Equal("[3,4]", File.ReadAllText(path));
		Assert.StartsWith("not compiled: ", Run("ironpython", "def f(:") );
	}

	[Fact]
	public void SessionKeepsStateAndReportsErrors()
	{
		var output = new StringWriter();
		// All lines share one session, so x stays defined. An assignment prints None, an
		// expression prints its value, and a syntax error prints "error: [line:column] message".
		// Only the text before the first line starting with "[" is compared.
		Program.RunSession("ironpython", new StringReader("x = 5\nx * 3\ndef f(:\n"), output);
		Assert.Equal("None\n15\nerror: [1:7] invalid syntax", output.ToString().Replace("\r", "").Split(new[] { "\n[" }, System.StringSplitOptions.None)[0].TrimEnd());
	}

	[Fact]
	public void LanguagesWithoutEngineAnswerWithTheCodesText()
	{
		// Languages without an engine answer in the "not compiled: " form, and a C# session writes
		// that C# has no interactive mode.
		Assert.Equal("not compiled: Can't create script engine.", Run("ironruby", "puts 1"));
		Assert.Equal("not compiled: Can't create script engine.", Run("fs", "1"));
		Assert.StartsWith("not compiled: ", Run("vb", "Module Script\nEnd Module"));
		var output = new StringWriter();
		Program.RunSession("c#", new StringReader(""), output);
		Assert.Equal("Script engine doesn't support interactive mode.", output.ToString().Trim());
	}
}
