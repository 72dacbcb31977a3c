// Plain stand-in for the native desktop GIS host: its binding of extnet.dll. Module1's functions
// are bound by name, as the native host binds a DLL's entry points; strings cross as BSTRs,
// pointers as pointers, managed objects as GCHandles in a long.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Host
{
	public static unsafe class Native
	{
		static readonly Type Module = Assembly.Load("extnet").GetType("Module1", true);

		/// <summary>Calls the Module1 function of that name whose parameters take the arguments.</summary>
		public static object Call(string name, params object[] args)
		{
			foreach (MethodInfo method in Module.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
			{
				if (method.Name != name || !Fits(method.GetParameters(), args)) continue;
				try
				{
					return method.Invoke(null, args);
				}
				catch (TargetInvocationException e)
				{
					ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				}
			}
			throw new MissingMethodException("Module1", name);
		}

		static bool Fits(ParameterInfo[] pars, object[] args)
		{
			if (pars.Length != args.Length) return false;
			for (int i = 0; i < pars.Length; i++)
			{
				Type type = pars[i].ParameterType.IsByRef ? pars[i].ParameterType.GetElementType() : pars[i].ParameterType;
				if (args[i] == null ? type.IsValueType : !(type.IsPointer ? args[i] is IntPtr : type.IsInstanceOfType(args[i]))) return false;
			}
			return true;
		}

		public static object Ptr(void* p) => new IntPtr(p);

		public static object Bstr(string text) => Marshal.StringToBSTR(text);

		/// <summary>Takes a BSTR that the library handed back and frees it.</summary>
		public static string TakeBstr(object bstr)
		{
			IntPtr p = bstr is Pointer ? new IntPtr(Pointer.Unbox(bstr)) : (IntPtr)bstr;
			if (p == IntPtr.Zero) return null;
			string text = Marshal.PtrToStringBSTR(p);
			Marshal.FreeBSTR(p);
			return text;
		}

		public static string TakeBstr(long bstr) => TakeBstr(new IntPtr(bstr));

		public static long Alloc(object target) => (long)Call("AllocHandle", target);

		public static object Target(long handle) => Call("GetHandleTarget", handle);

		public static void Free(long handle) => Call("FreeHandle", handle);
	}

	/// <summary>
	/// A value context of the host's own: names, type ids and raw data in unmanaged memory.
	/// </summary>
	public class HostValues
	{
		public readonly List<string> Names = new List<string>();
		public readonly List<int> Types = new List<int>();
		readonly List<IntPtr> _data = new List<IntPtr>();
		readonly List<int> _sizes = new List<int>();

		public int Add(string name, int type, byte[] data = null)
		{
			Names.Add(name);
			Types.Add(type);
			_data.Add(IntPtr.Zero);
			_sizes.Add(0);
			Set(Names.Count - 1, type, data);
			return Names.Count - 1;
		}

		public IntPtr Get(int index, out int size)
		{
			size = _sizes[index];
			return _data[index];
		}

		public byte[] Get(int index)
		{
			byte[] data = new byte[_sizes[index]];
			if (data.Length > 0) Marshal.Copy(_data[index], data, 0, data.Length);
			return _data[index] == IntPtr.Zero ? null : data;
		}

		public void Set(int index, int type, byte[] data)
		{
			Marshal.FreeHGlobal(_data[index]);
			Types[index] = type;
			_sizes[index] = data == null ? 0 : data.Length;
			_data[index] = data == null ? IntPtr.Zero : Marshal.AllocHGlobal(Math.Max(1, data.Length));
			if (data != null) Marshal.Copy(data, 0, _data[index], data.Length);
		}
	}

	/// <summary>
	/// The host's encoding of values in raw memory, by type id of Module1.InitTypeMap.
	/// </summary>
	public static class Values
	{
		static readonly string[] Names = { null, "binary", "text", "text", "float32", "float64", "int8", "uint8", "int16", "uint16", "int32", "uint32", "int64", "uint64", "boolean", "datetime", "uuid", "tile", "geom", "geom", "geomwkb" };
		static readonly Type[] Clr = { null, typeof(byte[]), typeof(string), typeof(string), typeof(float), typeof(double), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(bool) };

		/// <summary>Type id of a name such as "int32", "text" or "float64x2".</summary>
		public static int TypeOf(string name)
		{
			var parts = System.Text.RegularExpressions.Regex.Match(name.ToLowerInvariant(), @"^(.+?)(?:x([234]))?$").Groups;
			int type = Array.IndexOf(Names, parts[1].Value);
			if (name.Equals("table", StringComparison.OrdinalIgnoreCase)) return -2;
			if (type == 2) type = 3;
			return parts[2].Success ? type | (int.Parse(parts[2].Value) - 1) << 8 : type;
		}

		/// <summary>Raw data of a value given as text: numbers, text, booleans, dates, points.</summary>
		public static byte[] Encode(int type, string text)
		{
			int size = (type >> 8) + 1, kind = type & 255;
			if (type == 3) return Encoding.Unicode.GetBytes(text + "\0");
			if (type == 15)
			{
				DateTime d = DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
				ushort[] t = { (ushort)d.Year, (ushort)d.Month, (ushort)d.DayOfWeek, (ushort)d.Day, (ushort)d.Hour, (ushort)d.Minute, (ushort)d.Second, (ushort)d.Millisecond };
				return Bytes(t);
			}
			if (type == 16) return Guid.Parse(text).ToByteArray();
			if (kind >= Clr.Length || kind < 4) return Convert.FromBase64String(text);
			string[] parts = text.Trim('[', ']').Split(',');
			Array values = Array.CreateInstance(Clr[kind], size);
			for (int i = 0; i < size; i++)
				values.SetValue(Convert.ChangeType(parts[i].Trim(), Clr[kind], System.Globalization.CultureInfo.InvariantCulture), i);
			return Bytes(values);
		}

		/// <summary>Text of raw data, the inverse of Encode.</summary>
		public static string Decode(int type, byte[] data)
		{
			if (data == null) return "(null)";
			int size = (type >> 8) + 1, kind = type & 255;
			if (type == 3) return Encoding.Unicode.GetString(data).TrimEnd('\0');
			if (type == 15)
			{
				ushort[] t = new ushort[8];
				Buffer.BlockCopy(data, 0, t, 0, 16);
				return new DateTime(t[0], t[1], t[3], t[4], t[5], t[6], t[7]).ToString("s");
			}
			if (type == 16) return new Guid(data).ToString();
			if (kind >= Clr.Length || kind < 4) return Convert.ToBase64String(data);
			Array values = Array.CreateInstance(Clr[kind], size);
			Buffer.BlockCopy(data, 0, values, 0, Buffer.ByteLength(values));
			string[] parts = new string[size];
			for (int i = 0; i < size; i++) parts[i] = Convert.ToString(values.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
			return size > 1 ? "[" + string.Join(",", parts) + "]" : parts[0];
		}

		public static byte[] Bytes(Array values)
		{
			byte[] result = new byte[Buffer.ByteLength(values)];
			Buffer.BlockCopy(values, 0, result, 0, result.Length);
			return result;
		}
	}
}
