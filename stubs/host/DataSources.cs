// Plain stand-in for the native desktop GIS host: its part of ADO.NET sources and user controls.
// Parameters and records cross in the library's binary layout (Module1.ReadParameters,
// WriteSchema, WriteRecord): lengths and numbers little-endian, text as UTF-16 with its size.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Host
{
	public static unsafe class DataSources
	{
		const long Context = 0;

		// Column types of Module1.GetColumnType / ToDbType
		static readonly Dictionary<string, int> Columns = new Dictionary<string, int>
		{
			{ "binary", 101 }, { "text", 102 }, { "float32", 103 }, { "float64", 104 }, { "int8", 105 }, { "uint8", 106 }, { "int16", 107 },
			{ "uint16", 108 }, { "int32", 109 }, { "uint32", 110 }, { "int64", 111 }, { "uint64", 112 }, { "boolean", 113 }, { "datetime", 114 }, { "uuid", 117 }
		};

		static void WriteString(BinaryWriter writer, string text)
		{
			writer.Write((text.Length + 1) * 2);
			writer.Write(text.ToCharArray());
			writer.Write((short)0);
		}

		static string ReadString(BinaryReader reader)
		{
			string text = new string(reader.ReadChars(reader.ReadInt32() / 2 - 1));
			reader.ReadChar();
			return text;
		}

		/// <summary>Parameters "name:type=value;..." in the host's layout; no "=value" is null.</summary>
		public static byte[] Parameters(string text)
		{
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream, Encoding.Unicode);
			string[] items = text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			writer.Write(items.Length);
			foreach (string item in items)
			{
				int eq = item.IndexOf('=');
				string[] nameType = (eq < 0 ? item : item.Substring(0, eq)).Split(':');
				int type = Columns[nameType[1]];
				WriteString(writer, nameType[0]);
				writer.Write(type);
				writer.Write((byte)(eq < 0 ? 0 : 1));
				if (eq < 0) continue;
				string value = item.Substring(eq + 1);
				if (type == 102) WriteString(writer, value);
				else if (type == 101) { byte[] b = Convert.FromBase64String(value); writer.Write(b.Length); writer.Write(b); }
				else if (type == 113) writer.Write((byte)(bool.Parse(value) ? 1 : 0));
				else writer.Write(Values.Encode(Values.TypeOf(nameType[1]), value));
			}
			writer.Flush();
			return stream.ToArray();
		}

		static byte[] Take(long data, int size)
		{
			byte[] bytes = new byte[size];
			if (size > 0) Marshal.Copy(new IntPtr(data), bytes, 0, size);
			Marshal.FreeCoTaskMem(new IntPtr(data));
			return bytes;
		}

		/// <summary>
		/// Opens a connection, runs each command ("SQL" or "SQL|parameters") and writes the columns
		/// and records of those that give any.
		/// </summary>
		public static void Run(string assembly, string type, string connection, string[] commands, TextWriter output)
		{
			output.WriteLine("connections: " + Native.TakeBstr(Native.Call("GetConnectionObjects", Context, Native.Bstr(assembly))));
			long error = 0;
			long session = (long)Native.Call("CreateAdoNetConnection", Context, Native.Bstr(assembly), Native.Bstr(type), Native.Bstr(connection), Native.Ptr(&error));
			if (session == 0)
			{
				output.WriteLine("error: " + Native.TakeBstr(error));
				return;
			}
			output.WriteLine("state: " + Native.Call("GetStateAdoNetConnection", Context, session));
			foreach (string command in commands)
			{
				string[] parts = command.Split('|');
				byte[] parameters = Parameters(parts.Length > 1 ? parts[1] : "");
				long schema = 0;
				int schemaSize = 0;
				string message;
				fixed (byte* p = parameters)
					message = Native.TakeBstr(Native.Call("CreateAdoNetCommand", Context, session, Native.Bstr(parts[0]), Native.Ptr(p), parameters.Length, Native.Ptr(&schema), Native.Ptr(&schemaSize)));
				if (message.Length > 0) output.WriteLine("error: " + message);
				if (schemaSize > 0) WriteRecords(session, new BinaryReader(new MemoryStream(Take(schema, schemaSize)), Encoding.Unicode), output);
				Native.Call("CloseAdoNetReader", Context, session);
				Native.Call("DeleteAdoNetCommand", Context, session);
			}
			Native.Call("DeleteAdoNetConnection", Context, session);
		}

		static void WriteRecords(long session, BinaryReader schema, TextWriter output)
		{
			var types = new List<int>();
			var names = new List<string>();
			for (int count = schema.ReadInt32(); types.Count < count;)
			{
				names.Add(ReadString(schema));
				types.Add(schema.ReadInt32());
			}
			output.WriteLine("columns: " + string.Join(", ", names) + " (" + string.Join(" ", types) + ")");
			while (true)
			{
				long data = 0;
				int size = 0;
				bool more = false;
				string error = Native.TakeBstr(Native.Call("NextAdoNetRecord", Context, session, Native.Ptr(&data), Native.Ptr(&size), Native.Ptr(&more)));
				if (error.Length > 0) output.WriteLine("error: " + error);
				if (!more) break;
				var record = new BinaryReader(new MemoryStream(Take(data, size)), Encoding.Unicode);
				record.ReadByte();
				var fields = new List<string>();
				foreach (int type in types) fields.Add(record.ReadByte() == 0 ? "null" : ReadField(type, record));
				output.WriteLine(string.Join(" | ", fields));
			}
		}

		static string ReadField(int type, BinaryReader record)
		{
			switch (type)
			{
			case 101: return Convert.ToBase64String(record.ReadBytes(record.ReadInt32()));
			case 102: return ReadString(record);
			case 103: return record.ReadSingle().ToString(System.Globalization.CultureInfo.InvariantCulture);
			case 104: return record.ReadDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
			case 105: case 106: return record.ReadByte().ToString();
			case 107: case 108: return record.ReadInt16().ToString();
			case 109: case 110: return record.ReadInt32().ToString();
			case 111: case 112: return record.ReadInt64().ToString();
			case 113: return (record.ReadByte() != 0).ToString();
			case 114: return Values.Decode(15, record.ReadBytes(16));
			case 117: return new Guid(record.ReadBytes(16)).ToString();
			}
			throw new InvalidDataException("Unknown column type " + type);
		}

		/// <summary>Creates a user control by assembly and type and shows it in a form.</summary>
		public static string Control(string assembly, string type, int milliseconds)
		{
			long handle = (long)Native.Call("CreateUserControl", Context, Native.Bstr(assembly), Native.Bstr(type));
			var control = (UserControl)Native.Target(handle);
			if (control == null) return "(none)";
			using (var form = new Form { Text = type, Width = 320, Height = 200 })
			{
				control.Dock = DockStyle.Fill;
				form.Controls.Add(control);
				form.Show();
				for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; System.Threading.Thread.Sleep(20)) Application.DoEvents();
				string result = control.GetType().FullName + " shown " + control.Width + "x" + control.Height;
				Native.Call("DeleteUserControl", Context, handle);
				return result;
			}
		}
	}

	/// <summary>A user control for the control command to show.</summary>
	public class SampleControl : UserControl
	{
		public SampleControl()
		{
			Controls.Add(new Label { Text = "extnet user control", Dock = DockStyle.Fill });
		}
	}
}
