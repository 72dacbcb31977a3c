// Plain stand-in for the native desktop GIS host that loads extnet.dll as a plug-in. It does the
// host's part of each job only: it binds Module1's functions by name (Native), hands them its
// callback (Engine, over in-memory data) and value contexts (HostValues), and prints what comes
// back. One command per job; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Host
{
	public static unsafe class Program
	{
		public static readonly Engine Engine = new Engine();

		public static int Main(string[] args)
		{
			try
			{
				switch (args.Length > 0 ? args[0] : "")
				{
				case "run": Console.WriteLine(RunScript(args[1], File.ReadAllText(args[2]))); return 0;
				case "assembly": Console.WriteLine(RunAssembly(args[1])); return 0;
				case "function": Console.WriteLine(RunFunction(args[1], File.ReadAllText(args[2]), args[3], args[4], args[5])); return 0;
				case "session": RunSession(args[1], Console.In, Console.Out); return 0;
				case "regex": Console.WriteLine(Services.Regex(args[1], args[2], int.Parse(args[3]), args.Contains("nocase"), args.Contains("nolinebreak"))); return 0;
				case "base64": Console.WriteLine(Services.Base64(args[1])); return 0;
				case "xml": Console.Write(Services.Xml(args[1], false)); return 0;
				case "web": Console.WriteLine(Services.Web(args[1], args[2], args[3], args[4], int.Parse(args[5]))); return 0;
				case "array": Console.WriteLine(Services.Array(args[1], args.Skip(2).ToArray())); return 0;
				case "adonet": DataSources.Run(args[1], args[2], args[3], args.Skip(4).ToArray(), Console.Out); return 0;
				case "control": Console.WriteLine(DataSources.Control(args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 1000)); return 0;
				}
				Console.Error.WriteLine("usage: host run LANG FILE | assembly FILE | function LANG FILE ENTRY INS OUT | session LANG | regex TEXT PATTERN START [nocase] [nolinebreak] | base64 TEXT | xml FILE | web URL USER PASSWORD AGENT TIMEOUT | array TYPE NUMBERS... | adonet ASSEMBLY TYPE CONNECTION SQL[|PARAMS]... | control ASSEMBLY TYPE [MS]");
				return 2;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}

		/// <summary>The comment that starts a line in the language, for "$reference:" lines.</summary>
		public static string Comment(string lang)
		{
			lang = lang.ToLowerInvariant();
			return lang == "vb" ? "'" : lang == "ironpython" || lang == "ironruby" ? "#" : "//";
		}

		public static long Context = (long)Native.Call("CreateContext");

		public static long Callback = Native.Alloc(Engine);

		/// <summary>Runs a script; answers "ok" or the errors.</summary>
		public static string RunScript(string lang, string code)
		{
			long errors = 0;
			bool compiled = false;
			bool ok = (bool)Native.Call("RunScript", Context, Native.Bstr(lang), Native.Bstr(code), Native.Bstr(Comment(lang)),
				Native.Ptr(&errors), Native.Ptr(&compiled), Callback);
			string error = Native.TakeBstr(errors);
			return ok ? "ok" : (compiled ? "" : "not compiled: ") + error;
		}

		/// <summary>Tells whether an assembly has a script, then runs it.</summary>
		public static string RunAssembly(string path)
		{
			bool has = (bool)Native.Call("HasScriptObject", Context, Native.Bstr(path));
			long errors = 0;
			bool ok = (bool)Native.Call("RunScriptAssembly", Context, Native.Bstr(path), Native.Ptr(&errors), Callback);
			string error = Native.TakeBstr(errors);
			return "script: " + has + "\n" + (ok ? "ok" : error);
		}

		/// <summary>
		/// Values as "name:type=value;..." (type names as Values.TypeOf reads them; the value of a
		/// geom, tile or binary in Base64).
		/// </summary>
		public static HostValues ParseValues(string text)
		{
			var values = new HostValues();
			foreach (string item in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] nameType = item.Split('=')[0].Split(':');
				int type = Values.TypeOf(nameType[1]);
				int eq = item.IndexOf('=');
				values.Add(nameType[0], type, eq < 0 ? null : Values.Encode(type, item.Substring(eq + 1)));
			}
			return values;
		}

		/// <summary>Creates a script function, evaluates it on the inputs and gives its output.</summary>
		public static string RunFunction(string lang, string code, string entry, string ins, string outs)
		{
			HostValues insValues = ParseValues(ins), outsValues = ParseValues(outs);
			long insHandle = Engine.Add(insValues), outsHandle = Engine.Add(outsValues);
			object[] args = { Native.Target(Context), lang, code, Comment(lang), entry, insHandle, outsHandle, Engine, null };
			string error = (string)Native.Call("CreateScriptExpression", args);
			if (error.Length > 0) return error;
			long expression = Native.Alloc(args[8]);
			Native.Call("EvaluateScriptExpression", Context, expression, insHandle, outsHandle);
			Native.Call("DeleteScriptExpression", Context, expression);
			return outsValues.Names[0] + " = " + Values.Decode(outsValues.Types[0], outsValues.Get(0));
		}

		/// <summary>Evaluates each line of the input in one session and writes each result.</summary>
		public static void RunSession(string lang, TextReader input, TextWriter output)
		{
			object[] args = { Native.Target(Context), lang, Engine, null };
			string error = (string)Native.Call("CreateScriptSession", args);
			if (error.Length > 0)
			{
				output.WriteLine(error);
				return;
			}
			string line;
			while ((line = input.ReadLine()) != null)
			{
				long table = 0;
				object[] call = { args[3], line, "", Native.Ptr(&table) };
				bool ok = (bool)Native.Call("EvaluateScriptSession", call);
				output.WriteLine((ok ? "" : "error: ") + call[2]);
			}
		}
	}
}
