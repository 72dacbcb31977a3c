// Plain stand-in for the native desktop GIS host: the host's part of the .NET services that
// extnet.dll offers (BSTRs in, handles kept and deleted, host memory decoded and printed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;

namespace Host
{
	public static unsafe class Services
	{
		const long Context = 0;

		/// <summary>Position and length of the first match from start, then the groups of the first match.</summary>
		public static string Regex(string text, string pattern, int start, bool noCase, bool noLineBreak)
		{
			int position = 0, length = 0, groups = 0;
			Native.Call("FindRegex", Context, Native.Bstr(text), Native.Bstr(pattern), start, noCase, noLineBreak, Native.Ptr(&position), Native.Ptr(&length));
			long match = (long)Native.Call("CreateRegexMatch", Context, Native.Bstr(text), Native.Bstr(pattern), noCase, noLineBreak, Native.Ptr(&groups));
			string result = position + " " + length;
			if (match != 0) result += " groups: " + string.Join(" ", (List<string>)Native.Target(match));
			Native.Call("DeleteRegexMatch", Context, match);
			return result;
		}

		/// <summary>The bytes in host memory, as hex.</summary>
		public static string Base64(string text)
		{
			long content = 0;
			int size = 0;
			Native.Call("DecodeBytesBase64", Context, Native.Bstr(text), Native.Ptr(&content), Native.Ptr(&size));
			byte[] bytes = new byte[size];
			if (size > 0) Marshal.Copy(new IntPtr(content), bytes, 0, size);
			Marshal.FreeCoTaskMem(new IntPtr(content));
			return BitConverter.ToString(bytes);
		}

		/// <summary>Each node of an XML file (or text): depth, kind, attributes.</summary>
		public static string Xml(string pathOrText, bool isText)
		{
			long reader = (long)Native.Call(isText ? "CreateXmlReaderText" : "CreateXmlReaderPath", Context, Native.Bstr(pathOrText));
			var output = new StringBuilder();
			while ((bool)Native.Call("ReadXml", Context, reader))
			{
				var node = (XmlReader)Native.Target(reader);
				int depth = (int)Native.Call("GetXmlDepth", Context, reader);
				string kind = (bool)Native.Call("IsXmlElement", Context, reader) ? ((bool)Native.Call("IsXmlElementEmpty", Context, reader) ? "empty " : "element ") + node.Name
					: (bool)Native.Call("IsXmlEndElement", Context, reader) ? "end " + node.Name
					: (bool)Native.Call("IsXmlText", Context, reader) ? "text " + node.Value : null;
				if (kind == null) continue;
				output.Append(new string(' ', depth * 2)).Append(kind);
				if ((bool)Native.Call("HasXmlAttributes", Context, reader))
				{
					int count = (int)Native.Call("GetXmlAttributeCount", Context, reader);
					for (int i = 0; i < count; i++)
					{
						Native.Call("MoveXmlToAttribute", Context, reader, i);
						output.Append(" ").Append(node.Name).Append("=").Append(node.Value);
					}
					Native.Call("MoveXmlToElement", Context, reader);
				}
				output.Append("\n");
			}
			Native.Call("DeleteXmlReader", Context, reader);
			return output.ToString();
		}

		/// <summary>
		/// Answers each request on 127.0.0.1 with the request's user agent and headers, as text.
		/// </summary>
		public static HttpListener StartEchoServer(out string address)
		{
			for (int port = 18080; ; port++)
			{
				var listener = new HttpListener();
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				try { listener.Start(); } catch (HttpListenerException) { continue; }
				address = "127.0.0.1:" + port;
				new Thread(() =>
				{
					while (listener.IsListening)
					{
						HttpListenerContext request;
						try { request = listener.GetContext(); } catch (Exception) { return; }
						var headers = request.Request.Headers;
						byte[] body = Encoding.UTF8.GetBytes(string.Join("\n", headers.AllKeys.OrderBy(k => k).Select(k => k + ": " + headers[k])));
						if (request.Request.Url.AbsolutePath == "/slow") Thread.Sleep(3000);
						try { request.Response.OutputStream.Write(body, 0, body.Length); request.Response.Close(); } catch (Exception) { }
					}
				}) { IsBackground = true }.Start();
				return listener;
			}
		}

		/// <summary>Makes the request through CreateWebRequest and gives the response's text.</summary>
		public static string Web(string url, string user, string password, string agent, int timeout)
		{
			string address = null;
			using (HttpListener server = url.Contains("{echo}") ? StartEchoServer(out address) : null)
			{
				if (server != null) url = url.Replace("{echo}", address);
				var request = (WebRequest)Native.Call("CreateWebRequest", url, user, password, "", "", "", agent, timeout);
				try
				{
					using (var response = request.GetResponse())
					using (var reader = new StreamReader(response.GetResponseStream()))
						return reader.ReadToEnd();
				}
				catch (WebException e)
				{
					return "error: " + e.Status;
				}
			}
		}

		static readonly string[] ArrayTypes = { "Int8", "Int8Unsigned", "Int16", "Int16Unsigned", "Int32", "Int32Unsigned", "Int64", "Int64Unsigned", "Float32", "Float64" };
		static readonly Type[] ArrayClr = { typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double) };

		/// <summary>Puts the numbers in host memory and gives the managed array made of it.</summary>
		public static string Array(string type, string[] numbers)
		{
			Type clr = ArrayClr[System.Array.IndexOf(ArrayTypes, type)];
			var values = System.Array.CreateInstance(clr, numbers.Length);
			for (int i = 0; i < numbers.Length; i++) values.SetValue(Convert.ChangeType(numbers[i], clr, System.Globalization.CultureInfo.InvariantCulture), i);
			byte[] bytes = Values.Bytes(values);
			IntPtr data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
			Marshal.Copy(bytes, 0, data, bytes.Length);
			long handle = (long)Native.Call("CreateArray" + type, Native.Ptr((void*)data), bytes.Length);
			Marshal.FreeHGlobal(data);
			var result = (System.Array)Native.Target(handle);
			Native.Free(handle);
			return result == null ? "(none)" : result.GetType().Name + " " + string.Join(" ", result.Cast<object>());
		}
	}
}
