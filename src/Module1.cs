/*
 * Bridges a native host to .NET: static entry points take BSTR strings, raw buffers and 64-bit
 * GCHandle values, and return handles, BSTRs and COM task-memory buffers that the native side then
 * owns. Objects that must outlive a call live behind GCHandles from AllocHandle and stay alive
 * until the matching Delete or FreeHandle call. These include connections, XML readers, regex
 * matches, script contexts, expressions and sessions. ADO.NET results cross as a small binary
 * stream: WriteSchema and WriteRecord produce it, and ReadParameters reads parameters in the same
 * layout, with UTF-16 strings and column codes 101 to 117. Host values cross by type id through
 * TypeMap, which the static constructor fills, and GetContextValueData and SetContextValueData
 * convert them. Scripts are either compiled through CodeDom and run from a static Script.Main or
 * an entry method, or run on a dynamic-language runtime that is reached only by reflection and
 * cached per context.
 */
using Microsoft.CSharp;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Callaren;
using Scripting = extnet;

internal partial class Module1 {
	#region Unmanaged Symbols

	/// <summary>
	/// Milliseconds since system start as an unsigned 32-bit count, which wraps to zero after about
	/// 49.7 days; GetRemainingTicks measures elapsed time with it.
	/// </summary>
	[DllImport("KERNEL32.dll", EntryPoint = "GetTickCount", SetLastError = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint GetTickCount();

	#endregion

	#region Utilities
	/// <summary>
	/// Releases a handle made by AllocHandle. 0 is ignored, so null objects need no special case.
	/// Each nonzero handle must be freed exactly once, and GetHandleTarget must not be called on it
	/// afterwards.
	/// </summary>
	internal static void FreeHandle(long handle)
	{
		if (handle == 0) return;
		GCHandle target = GCHandle.FromIntPtr(new IntPtr(handle));
		target.Free();
	}

	/// <summary>
	/// A normal (unpinned) GCHandle keeps the object alive, and its IntPtr widened to long is the
	/// value the native side stores. Null maps to 0, which every reader of handles here treats as
	/// null.
	/// </summary>
	internal static long AllocHandle(object @object)
	{
		if (@object == null) return 0;
		return GCHandle.ToIntPtr(GCHandle.Alloc(@object)).ToInt64();
	}

	/// <summary>
	/// Reverse of AllocHandle; 0 gives null.
	/// </summary>
	internal static object GetHandleTarget(long handle)
	{
		if (handle == 0) return null;
		GCHandle target = GCHandle.FromIntPtr(new IntPtr(handle));
		return target.Target;
	}

	/// <summary>
	/// Returns a newly allocated BSTR that the receiver must free; null stays null.
	/// </summary>
	internal static unsafe char* ToBstr(string value)
	{
		if (value == null) return null;
		IntPtr bstr = Marshal.StringToBSTR(value);
		return (char*)bstr.ToPointer();
	}

	/// <summary>
	/// Takes ownership of an incoming BSTR: it copies the text to a managed string and frees the
	/// BSTR. Each pointer may therefore pass through here only once, and the caller must not free
	/// it again.
	/// </summary>
	internal static unsafe string FromBstr(char* value)
	{
		if (value == null) return null;

		string result = Marshal.PtrToStringBSTR(new IntPtr(value));
		Marshal.FreeBSTR(new IntPtr(value));

		return result;
	}

	internal static int GetProtocolVersionXdfb()
	{
		return 17883513;
	}

	/// <summary>
	/// Compares only the last path segment, ignoring case, after turning '/' into '\'. For example,
	/// "lib/Sub/Foo.DLL" against "foo.dll" is true, and "foo.dll.bak" is false. Null or empty input
	/// on either side gives false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsFileName(string path, string name)
	{
		if (path == null || path.Length <= 0 || name == null || name.Length <= 0) return false;

		string fileName = path.Replace('/', '\\');
		int i = fileName.LastIndexOf('\\');
		if (i >= 0) fileName = fileName.Substring(i + 1);
		return fileName.Equals(name, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Tries three loaders in turn and returns the first success: Assembly.Load for a display name,
	/// LoadFrom for a path, then LoadWithPartialName. Every exception is swallowed, so callers see
	/// only null and never the reason.
	/// </summary>
	internal static Assembly LoadAssembly(string name)
	{
		if (name == null || name.Length <= 0) return null;

		try
		{
            Assembly assembly = Assembly.Load(name);
            if (assembly != null) return assembly;
		}
		catch (Exception ) {}

        try
        {
            Assembly assembly = Assembly.LoadFrom(name);
            if (assembly != null) return assembly;
        }
        catch (Exception ) {}

        try
        {
            Assembly assembly = Assembly.LoadWithPartialName(name);
            if (assembly != null) return assembly;
        }
        catch (Exception ) {}

		return null;
	}

	/// <summary>
	/// Returns an IDispatch pointer for the handle's target as a 64-bit value; the pointer carries
	/// a COM reference that the native side must release.
	/// </summary>
	internal static long GetDispatch(long context, long handle)
	{
		object @object;

		if (handle == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(handle));
			@object = target.Target;
		}

		return Marshal.GetIDispatchForObject(@object).ToInt64();
	}

	/// <summary>
	/// The type information comes from the object's runtime type, not from any declared interface.
	/// </summary>
	internal static long GetTypeInfo(long context, long handle)
	{
		object @object;

		if (handle == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(handle));
			@object = target.Target;
		}

		return Marshal.GetITypeInfoForType(@object.GetType()).ToInt64();
	}
	#endregion

	/// <summary>
	/// Every string argument must be non-null, since each is tested through Length; an empty string
	/// means "not given". timeout is in milliseconds.
	/// </summary>
	internal static WebRequest CreateWebRequest(string url, string user, string password, string proxy, string proxyUser, string proxyPassword, string agent, int timeout)
	{
		// Assigning ServicePointManager.SecurityProtocol is process-wide, so this sets the allowed
		// protocols for every later connection in the process, not only for this request.
		System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
		
		WebRequest request = WebRequest.Create(url);

		// The user agent applies only to HTTP(S) requests; requests for other schemes skip it.
		if (agent.Length > 0)
		{
			HttpWebRequest http = request as HttpWebRequest;
			if (http != null) http.UserAgent = agent;
		}

		// With no user but a password, the password field carries headers instead of a secret. Its
		// lines alternate name and value, so "Accept\ntext/xml\nX-Id\n7" sets Accept and X-Id. An
		// odd number of lines drops every pair.
		if (user.Length <= 0 && password.Length > 0)
		{
			string[] array = password.Split(new char[] { '\n' });
			int length = array.GetLength(0);
			if (length > 0 && length % 2 == 0)
			{
				for (int i = 0; i < length; i = i + 2)
				{
					// Accept is a restricted header on HttpWebRequest and cannot go through the
					// Headers collection, so it is set through its property.
					if (array[i].Equals("Accept", StringComparison.OrdinalIgnoreCase))
					{
						HttpWebRequest http = request as HttpWebRequest;
						if (http != null) http.Accept = array[i + 1];
					}
					else if (array[i].Equals("Authorization", StringComparison.OrdinalIgnoreCase))
					{
						// An Authorization pair also turns on PreAuthenticate; Add appends to the
						// collection, whereas the indexer used for other names replaces.
						request.PreAuthenticate = true;
						request.Headers.Add(array[i], array[i + 1]);
					}
					else
						request.Headers[array[i]] = array[i + 1];
				}
			}
		}
		else
		{
			// Credentials embedded in the URL override the user and password arguments. "u:p@"
			// gives user "u" and password "p"; "u@" gives user "u" with an empty password.
			string info = request.RequestUri.UserInfo;
			if (info != null && info.Length > 0)
			{
				int sep = info.IndexOf(':');
				if (sep < 0)
				{
					user = info;
					password = "";
				}
				else
				{
					user = info.Substring(0, sep);
					password = info.Substring(sep + 1);
				}
			}

			// Credentials are attached only when a user name results; a password alone is then
			// ignored.
			if (user.Length > 0)
			{
				request.PreAuthenticate = true;
				request.Credentials = new NetworkCredential(user, password);
			}
		}

		// An explicit proxy uses the given proxy user, or the logged-on user's default credentials
		// when no proxy user is given.
		if (proxy.Length > 0)
		{
			WebProxy webProxy = new WebProxy(proxy);
			if (proxyUser.Length <= 0)
				webProxy.UseDefaultCredentials = true;
			else
				webProxy.Credentials = new NetworkCredential(proxyUser, proxyPassword);
			request.Proxy = webProxy;
		}
		else
		{
			// Without an explicit proxy, the system proxy chosen for this URL is copied into a new
			// WebProxy so default credentials can be set on it. Bypassed addresses leave the
			// request's proxy as WebRequest.Create set it.
			Uri uri = new Uri(url);
			IWebProxy proxyDef = WebRequest.GetSystemWebProxy();
			if (proxyDef != null && !proxyDef.IsBypassed(uri))
			{
				WebProxy proxyNew = new WebProxy(proxyDef.GetProxy(uri));
				proxyNew.UseDefaultCredentials = true;
				request.Proxy = proxyNew;
			}
		}

		// Zero or a negative value keeps the WebRequest default timeout.
		if (timeout > 0) request.Timeout = timeout;

		HttpWebRequest req = request as HttpWebRequest;
		// Keep-alive is off, so each request closes its connection after the response.
		if (req != null) req.KeepAlive = false;

		return request;
	}

	/// <summary>
	/// noCase adds IgnoreCase; a false noLineBreak adds Multiline, so ^ and $ also match at line
	/// ends. FindRegex and CreateRegexMatch build the same combination inline.
	/// </summary>
	internal static RegexOptions GetRegexOptions(bool noCase, bool noLineBreak)
	{
		return
			(noCase ? RegexOptions.IgnoreCase : RegexOptions.None) |
			(noLineBreak ? RegexOptions.None : RegexOptions.Multiline);
	}

	/// <summary>
	/// Reports the first match at or after start through position and length, both in UTF-16 units,
	/// and consumes both BSTRs. Example: text "a\nb", pattern "^b", start 0 and noLineBreak false
	/// give position 2, length 1. With noLineBreak true there is no match and position is -1.
	/// </summary>
	internal static unsafe void FindRegex(long context, char* textRaw, char* findRaw, int start, bool noCase, bool noLineBreak, int* position, int* length)
	{
		if (position == null || length == null) return;

		string text = FromBstr(textRaw);
		string find = FromBstr(findRaw);

		*length = 0;
		// Empty text never matches: position -1, length 0.
		if (text == null || text.Length <= 0)
		{
			*position = -1;
			return;
		}

		// An empty pattern is treated as an empty match at start, with length 0, and no regex is
		// built.
		if (find == null || find.Length <= 0)
		{
			*position = start;
			return;
		}

		*position = -1;

		// A new Regex is built on each call. An invalid pattern throws ArgumentException, and a
		// start beyond the text's length throws ArgumentOutOfRangeException, both to the caller.
		Regex regex = new Regex(find, RegexOptions.None | (noCase ? RegexOptions.IgnoreCase : RegexOptions.None) | (noLineBreak ? RegexOptions.None : RegexOptions.Multiline));
		Match match = regex.Match(text, start);

		if (match.Success)
		{
			*length = match.Length;
			*position = match.Index;
		}
	}

	/// <summary>
	/// Returns a handle to a List&lt;string&gt; with the values of capture groups 1 and up from the
	/// first match; group 0, the whole match, is left out. Example: "(\d+)-(\d+)" on "a 12-34"
	/// gives ["12", "34"] and *groups 2. No match, a pattern without groups, or empty input gives
	/// handle 0. DeleteRegexMatch frees the list.
	/// </summary>
	internal static unsafe long CreateRegexMatch(long context, char* textRaw, char* findRaw, bool noCase, bool noLineBreak, int* groups)
	{
		if (groups == null) return 0;

		string text = FromBstr(textRaw);
		string find = FromBstr(findRaw);

		List<string> groupList = null;

		if (text != null && text.Length > 0 && find != null && find.Length > 0)
		{
			*groups = 0;

			Regex regex = new Regex(find, RegexOptions.None | (noCase ? RegexOptions.IgnoreCase : RegexOptions.None) | (noLineBreak ? RegexOptions.None : RegexOptions.Multiline));
			Match match = regex.Match(text);

			if (match.Success && match.Groups.Count > 1)
			{
				groupList = new List<string>();
				for (int i = 1; i < match.Groups.Count; i++)
				{
					groupList.Add(match.Groups[i].Value);
				}
				*groups = groupList.Count;
			}
		}

		return groupList == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(groupList)).ToInt64();

	}

	/// <summary>
	/// Same as FreeHandle, for handles from CreateRegexMatch.
	/// </summary>
	internal static void DeleteRegexMatch(long context, long match)
	{
		if (match == 0) return;
		GCHandle target = GCHandle.FromIntPtr(new IntPtr(match));
		target.Free();
	}

	/// <summary>
	/// The outputs are zeroed first, so every false return leaves a null buffer and size 0. Text
	/// that decodes to zero bytes returns true with no buffer. Otherwise the bytes go into a COM
	/// task-memory block that the caller owns and frees.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool DecodeBytesBase64(long context, char* textRaw, void** contentRaw, int* contentSizeRaw)
	{
		if (contentRaw == null || contentSizeRaw == null) return false;

		*(long*)contentRaw = 0;
		*contentSizeRaw = 0;

		string text = FromBstr(textRaw);

		byte[] bytes;
		try
		{
			// Malformed Base64 throws FormatException and null text throws ArgumentNullException;
			// both are caught below and turn into false.
			bytes = Convert.FromBase64String(text);
		}
		catch (Exception)
		{
			return false;
		}

		int size = bytes.Length;
		if (size != 0)
		{
			// The memory comes from the COM task allocator, so the native caller can release it
			// with CoTaskMemFree.
			void* data = Marshal.AllocCoTaskMem(size).ToPointer();
			*(long*)contentRaw = (long)data; 
			if (data != null)
			{
				*contentSizeRaw = size;
				Marshal.Copy(bytes, 0, new IntPtr(*(long*)contentRaw), size);
			}
		}
		return true;
	}

	#region Xml

	/// <summary>
	/// CloseInput means closing the XmlReader also closes the StreamReader or StringReader under
	/// it, which DeleteXmlReader relies on. DtdProcessing.Ignore skips a DOCTYPE instead of
	/// throwing, as the default Prohibit setting would.
	/// </summary>
	internal static XmlReaderSettings CreateXmlReaderSettings()
	{
		XmlReaderSettings settings = new XmlReaderSettings();
		settings.CloseInput = true;
		settings.DtdProcessing = DtdProcessing.Ignore;
		return settings;
	}

	/// <summary>
	/// Opens the file as text through a StreamReader and consumes the path BSTR; a missing file
	/// throws to the caller. A new reader sits before the first node, so ReadXml must be called
	/// before any node query.
	/// </summary>
	internal static unsafe long CreateXmlReaderPath(long context, char* pathRaw)
	{
		string path = FromBstr(pathRaw);

		XmlReader instance = XmlReader.Create(new StreamReader(path), CreateXmlReaderSettings());
		return instance == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(instance)).ToInt64();
	}

	/// <summary>
	/// Same as CreateXmlReaderPath, but reads from the given string; the text BSTR is consumed.
	/// </summary>
	internal static unsafe long CreateXmlReaderText(long context, char* textRaw)
	{
		string text = FromBstr(textRaw);

		XmlReader instance = XmlReader.Create(new StringReader(text), CreateXmlReaderSettings());
		return instance == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(instance)).ToInt64();
	}

	/// <summary>
	/// Closes the reader, and through CloseInput its source, then frees the handle, which is
	/// invalid afterwards.
	/// </summary>
	internal static void DeleteXmlReader(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target0 = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target0.Target;
		}

		((XmlReader)@object).Close();

		if (reader != 0)
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			target.Free();
		}
	}

	/// <summary>
	/// Valid indices for MoveXmlToAttribute run from 0 to this count minus 1.
	/// </summary>
	internal static int GetXmlAttributeCount(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		return ((XmlReader)@object).AttributeCount;
	}

	/// <summary>
	/// Depth counts element nesting from 0 at the document's top level; an attribute reports one
	/// more than its element.
	/// </summary>
	internal static int GetXmlDepth(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		return ((XmlReader)@object).Depth;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasXmlAttributes(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		return ((XmlReader)@object).HasAttributes;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsXmlElement(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		return ((XmlReader)@object).NodeType == XmlNodeType.Element;
	}

	/// <summary>
	/// True only for a self-closing element such as &lt;a/&gt;. For &lt;a&gt;&lt;/a&gt; it is
	/// false, and an EndElement node follows.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsXmlElementEmpty(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		return ((XmlReader)@object).IsEmptyElement;
	}

	/// <summary>
	/// EndElement nodes come only from elements that were not self-closing.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsXmlEndElement(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		return ((XmlReader)@object).NodeType == XmlNodeType.EndElement;
	}

	/// <summary>
	/// CDATA sections count as text too, so both arrive through one test; whitespace nodes do not.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsXmlText(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		XmlReader xmlReader = (XmlReader)@object;
		return xmlReader.NodeType == XmlNodeType.Text || xmlReader.NodeType == XmlNodeType.CDATA;
	}

	/// <summary>
	/// Moves to the attribute at a zero-based index; an index outside 0 to AttributeCount - 1
	/// throws ArgumentOutOfRangeException.
	/// </summary>
	internal static void MoveXmlToAttribute(long context, long reader, int index)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		((XmlReader)@object).MoveToAttribute(index);
	}

	/// <summary>
	/// Returns from an attribute to the element that owns it.
	/// </summary>
	internal static void MoveXmlToElement(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		((XmlReader)@object).MoveToElement();
	}

	/// <summary>
	/// Advances to the next node in document order and returns false at the end of input; malformed
	/// XML throws XmlException here.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ReadXml(long context, long reader)
	{
		object @object;

		if (reader == 0)
			@object = null;
		else
		{
			GCHandle target = GCHandle.FromIntPtr(new IntPtr(reader));
			@object = target.Target;
		}

		return ((XmlReader)@object).Read();
	}

	#endregion

	#region Type Converters

	/// <summary>
	/// Copies size bytes of native memory into a new managed array and returns its handle. The
	/// element count is size divided by the element size, so 10 bytes read as Int32 give 2 elements
	/// and drop the last 2 bytes. Null data or size &lt;= 0 gives handle 0.
	/// </summary>
	internal static unsafe long CreateArrayInt8(void* data, int size)
	{
		object t = ReadArrayInt8(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}

	internal static unsafe long CreateArrayInt8Unsigned(void* data, int size)
	{
		object t = ReadArrayInt8Unsigned(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}

	internal static unsafe long CreateArrayInt16(void* data, int size)
	{
		object t = ReadArrayInt16(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}

	internal static unsafe long CreateArrayInt16Unsigned(void* data, int size)
	{
		object t = ReadArrayInt16Unsigned(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}

	internal static unsafe long CreateArrayInt32(void* data, int size)
	{
		object t = ReadArrayInt32(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}

	internal static unsafe long CreateArrayInt32Unsigned(void* data, int size)
	{
		object t = ReadArrayInt32Unsigned(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}

	internal static unsafe long CreateArrayInt64(void* data, int size)
	{
		object t = ReadArrayInt64(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}

	internal static unsafe long CreateArrayInt64Unsigned(void* data, int size)
	{
		object t = ReadArrayInt64Unsigned(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}
	internal static unsafe long CreateArrayFloat32(void* data, int size)
	{
		object t = ReadArrayFloat32(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}

	internal static unsafe long CreateArrayFloat64(void* data, int size)
	{
		object t = ReadArrayFloat64(data, size);
		return t == null ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(t)).ToInt64();
	}

	#endregion

	#region Internal

	/// <summary>
	/// Stores the IUnknown pointer in the first 8 bytes of the guard and returns p unchanged.
	/// </summary>
	internal static unsafe Interop.ComGuard* SetComGuard(Interop.ComGuard* p, IUnknown* value)
	{
		*(long*)p = (long)value;
		return p;
	}

	/// <summary>
	/// Returns a comma-separated list of the full names of classes in the named assembly that
	/// implement an interface called IDbConnection; the match is by the interface's simple name. An
	/// assembly that fails to load gives an empty string, not an error. The name BSTR is consumed,
	/// and the caller owns the result.
	/// </summary>
	internal static unsafe char* GetConnectionObjects(long context, char* nameRaw)
	{
		string name = FromBstr(nameRaw);
		StringBuilder b = new StringBuilder();

		Assembly assembly = LoadAssembly(name);
		if (assembly != null)
		{
			Type[] types = assembly.GetTypes();
			if (types != null)
				for (int i = 0; i < types.Length; ++i)
				{
					Type type = types[i];
					if (type.IsClass && type.GetInterface("IDbConnection") != null)
					{
						if (b.Length > 0) b.Append(",");
						b.Append(type.FullName);
					}
				}
		}

		return ToBstr(b.ToString());
	}

	/// <summary>
	/// Matches by full type name, so the spatial types are recognised without a compile-time
	/// reference to their assembly; a non-Type argument gives false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSqlGeographyType(object type)
    {
		if (type as Type == null) return false;

		string name = "Microsoft.SqlServer.Types.SqlGeography";
		return string.Equals((type as Type).FullName, name);
    }

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSqlGeometryType(object type)
	{
		if (type as Type == null) return false;

		string name = "Microsoft.SqlServer.Types.SqlGeometry";
		return string.Equals((type as Type).FullName, name);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsGuidType(object type)
	{
		if (type as Type == null) return false;

		string name = "System.Guid";
		return string.Equals((type as Type).FullName, name);
	}

	/// <summary>
	/// Maps a TypeCode to the column code written into the schema stream; ToDbType maps the same
	/// codes back. Double and Decimal share 104, matching WriteRecord, which sends decimals as
	/// doubles. Char, DBNull and Empty give 0. Codes 115 to 117 come only from WriteColumns.
	/// </summary>
	internal static int GetColumnType(TypeCode type)
    {
		switch (type)
        {
		case TypeCode.Object: return 101;
		case TypeCode.Boolean: return 113;
		case TypeCode.SByte: return 105;
		case TypeCode.Byte: return 106;
		case TypeCode.Int16: return 107;
		case TypeCode.UInt16: return 108;
		case TypeCode.Int32: return 109;
		case TypeCode.UInt32: return 110;
		case TypeCode.Int64: return 111;
		case TypeCode.UInt64: return 112;
		case TypeCode.Single: return 103;
		case TypeCode.Double: case TypeCode.Decimal: return 104;
		case TypeCode.DateTime: return 114;
		case TypeCode.String: return 102;
        }
		return 0;
    }

	/// <summary>
	/// Layout: an int32 byte count that includes a terminating NUL, then the characters, then a
	/// 16-bit zero. The count assumes two bytes per char, so the writer must use Encoding.Unicode.
	/// For "ab" this gives 6, then 4 bytes of text, then 2 zero bytes; ReadString reverses it.
	/// </summary>
	internal static void WriteString(string text, BinaryWriter writer)
    {
		int size = text.Length;
		writer.Write((size + 1) * 2);
		writer.Write(text.ToCharArray(0, size));
		writer.Write((short)0);
    }

	/// <summary>
	/// Column list layout: an int32 count, then for each column its name as WriteString lays it out
	/// and its int32 code. names and types must have the same length, and types must hold boxed
	/// ints.
	/// </summary>
	internal static void WriteColumns(ArrayList names, ArrayList types, BinaryWriter writer)
    {
		int size = names.Count;
		writer.Write(size);
		for (int i = 0; i < size; i++)
        {
			WriteString((string)names[i], writer);
			writer.Write((int)types[i]);
		}
	}

	/// <summary>
	/// Builds the column list from a GetSchemaTable result. Each row goes to the slot given by its
	/// ColumnOrdinal, or to the slot after the previous one when the ordinal is null. Slots not yet
	/// reached are padded with null, so out-of-order ordinals still land in place.
	/// </summary>
	internal static void WriteColumns(DataTable schema, int posOrder, int posName, int posType, int posTypeName, BinaryWriter writer)
    {
		ArrayList names = new ArrayList();
		ArrayList types = new ArrayList();

		int i = -1;
		foreach (DataRow row in schema.Rows)
        {
			if (row.IsNull(posOrder))
				i++;
			else
				i = (int)Convert.ChangeType(row[posOrder], TypeCode.Int32);

			if (names.Count <= i)
				do
				{
					names.Add(null);
					types.Add(null);
				}
				while (names.Count <= i);

			string name;
			if (row.IsNull(posName))
				name = "";
			else
				name = (string)row[posName];
			names[i] = name;

			// A row without a CLR type still gets a code: 101 by default, or a spatial code when
			// the provider's type name is one of the two listed.
			if (row.IsNull(posType))
            {
                types[i] = 101;
                if (posTypeName > -1 && !row.IsNull(posTypeName))
                {
                    string typeName = (string)row[posTypeName];
                    if (string.Equals(typeName, "master.sys.geometry"))
                        types[i] = 115;
                    else if (string.Equals(typeName, "master.sys.geography"))
                        types[i] = 116;
                }
				continue;
            }

			// Columns whose CLR type is Object are split further by full name: geography 116,
			// geometry 115, Guid 117, anything else 101. Every other TypeCode goes through
			// GetColumnType.
			TypeCode t = GetColumnTypeCode(row[posType]);
			if (t == TypeCode.Object)
            {
				if (IsSqlGeographyType(row[posType]))
					types[i] = 116;
				else if (IsSqlGeometryType(row[posType]))
					types[i] = 115;
				else if (IsGuidType(row[posType]))
					types[i] = 117;
				else
					types[i] = 101;
            }
			else
            {
				types[i] = GetColumnType(t);
            }
        }

		// When ordinals start at 1, slot 0 is never filled and is dropped here; for example,
		// ordinals 1 and 2 give [null, a, b], which becomes [a, b]. Only one leading slot is
		// removed.
		if (names.Count > 0 && names[0] == null)
        {
			names.RemoveAt(0);
			types.RemoveAt(0);
        }
		
		WriteColumns(names, types, writer);
	}

	/// <summary>
	/// Finds the schema columns by their standard names. A null schema writes nothing, so the
	/// caller then receives no schema buffer.
	/// </summary>
	internal static void WriteSchema(DataTable schema, BinaryWriter writer)
    {
        if (schema != null)
        {
            DataColumnCollection columns = schema.Columns;

            int posOrder = columns.IndexOf("ColumnOrdinal");
            int posName = columns.IndexOf("ColumnName");
            int posType = columns.IndexOf("DataType");
            int posTypeName = columns.IndexOf("DataTypeName");

            WriteColumns(schema, posOrder, posName, posType, posTypeName, writer);
        }
    }

	/// <summary>
	/// Returns the remaining part of a budget of dwTicks milliseconds that began at dwStart.
	/// Example: budget 1000, start 5000 and now 5300 mean 300 elapsed and 700 left; now 6200 gives
	/// 0. 0xFFFFFFFF is returned unchanged, and a now at or before start returns the whole budget.
	/// </summary>
	internal static uint GetRemainingTicks(uint dwTicks, uint dwStart)
	{
		if (dwTicks == 0xFFFFFFFF) return 0xFFFFFFFF;

		uint dwNow = GetTickCount();

		if (dwNow <= dwStart) return dwTicks;
		return dwTicks <= dwNow - dwStart ? 0 : dwTicks - dwNow + dwStart;
	}

    /// <summary>
    /// Reads the next row; if there is one, it writes a 1 byte and then each field, either as a 0
    /// byte for null or as a 1 byte followed by the value. At the end of data nothing is written
    /// and false is returned, which WriteRecords and NextAdoNetRecord use to stop.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool WriteRecord(IDataReader reader, BinaryWriter writer)
    {
        // The scratch buffer grows to the largest binary field seen and is reused for later fields
        // of the row.
        byte[] buffer = new byte[0];
        bool result = reader.Read();
        if (result)
        {
            writer.Write((byte)1);
            for (int i = 0; i < reader.FieldCount; ++i)
            {
                if (reader.IsDBNull(i))
                {
                    writer.Write((byte)0);
                    continue;
                }

                Type type = reader.GetFieldType(i);
                switch (type == null ? TypeCode.Object : Type.GetTypeCode(type))
                {
                case TypeCode.Boolean:
                    writer.Write((byte)1);
                    writer.Write((byte)(reader.GetBoolean(i) ? 1 : 0));
                    continue;
                case TypeCode.Byte:
                case TypeCode.SByte:
                    writer.Write((byte)1);
                    writer.Write(reader.GetByte(i));
                    continue;
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    writer.Write((byte)1);
                    writer.Write(reader.GetInt16(i));
                    continue;
                case TypeCode.Int32:
                case TypeCode.UInt32:
                    writer.Write((byte)1);
                    writer.Write(reader.GetInt32(i));
                    continue;
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    writer.Write((byte)1);
                    writer.Write(reader.GetInt64(i));
                    continue;
                case TypeCode.Single:
                    writer.Write((byte)1);
                    writer.Write(reader.GetFloat(i));
                    continue;
                case TypeCode.Double:
                    writer.Write((byte)1);
                    writer.Write(reader.GetDouble(i));
                    continue;
                // Decimals cross as doubles, so digits beyond a double's roughly 15 to 17
                // significant digits are lost.
                case TypeCode.Decimal:
                    writer.Write((byte)1);
                    try
                    {
                        writer.Write((double)Convert.ChangeType(reader.GetDecimal(i), TypeCode.Double));
                    }
                    catch (Exception)
					{
                        writer.Write((double)0);
					}
                    continue;
                // Eight unsigned 16-bit parts in system-time order, with the day of week included;
                // ReadDate skips that part when reading it back.
                case TypeCode.DateTime:
                    {
                        DateTime value = reader.GetDateTime(i);
                        writer.Write((byte)1);
                        writer.Write((ushort)value.Year);
                        writer.Write((ushort)value.Month);
                        writer.Write((ushort)value.DayOfWeek);
                        writer.Write((ushort)value.Day);
                        writer.Write((ushort)value.Hour);
                        writer.Write((ushort)value.Minute);
                        writer.Write((ushort)value.Second);
                        writer.Write((ushort)value.Millisecond);
                    }
                    continue;
                // An empty string goes out with a 0 byte, exactly like null, so the receiver
                // cannot tell the two apart.
                case TypeCode.String:
                case TypeCode.Char:
                    {
                        string value = reader.GetString(i);
                        if (value.Length > 0)
                        {
                            writer.Write((byte)1);
                            WriteString(value, writer);
                        }
                        else
                        {
                            writer.Write((byte)0);
                        }
                    }
                    continue;
                // A Guid is sent as its 16-byte ToByteArray form with no length prefix; any other
                // object field is sent as an int32 length plus its bytes.
                case TypeCode.Object:
                    if (type == typeof(Guid))
                    {
                        writer.Write((byte)1);
                        Guid guid = reader.GetGuid(i);
                        int size = sizeof(Guid);
                        byte[] buf = guid.ToByteArray();
                        writer.Write(buf, 0, size);
                    }
                    else
                    {
                        // GetBytes with a null buffer returns the field's length without copying;
                        // a zero length is sent as null.
                        int size = (int)reader.GetBytes(i, 0, null, 0, 0);
                        if (size > 0)
                        {
                            if (buffer == null || buffer.Length < size) buffer = new byte[size];
                            size = (int)reader.GetBytes(i, 0, buffer, 0, size);
                            if (size > 0)
                            {
                                writer.Write((byte)1);
                                writer.Write(size);
                                writer.Write(buffer, 0, size);
                            }
                            else
                            {
                                writer.Write((byte)0);
                            }
                        }
                        else
                        {
                            writer.Write((byte)0);
                        }
                    }
                    continue;
                }
                // TypeCodes with no case above, such as DBNull or Empty, are sent as null.
                writer.Write((byte)0);
            }
        }
        return result;
    }

	/// <summary>
	/// The row stream ends with a single 0 byte, which the reader tells apart from the 1 byte that
	/// starts each row.
	/// </summary>
	internal static void WriteRecords(IDataReader reader, BinaryWriter writer)
	{
		while (WriteRecord(reader, writer))
		{
		}

		writer.Write((byte)0);
	}
	#endregion

	#region Internal Script

	/// <summary>
	/// Reverse of the column codes: 101 becomes Binary, 115 and 116 become String, and any code not
	/// listed is treated as String too.
	/// </summary>
	internal static DbType ToDbType(int type)
    {
		switch (type)
        {
		case 101: return DbType.Binary;
		case 102: return DbType.String;
		case 103: return DbType.Single;
		case 104: return DbType.Double;
		case 105: return DbType.SByte;
		case 106: return DbType.Byte;
		case 107: return DbType.Int16;
		case 108: return DbType.UInt16;
		case 109: return DbType.Int32;
		case 110: return DbType.UInt32;
		case 111: return DbType.Int64;
		case 112: return DbType.UInt64;
		case 113: return DbType.Boolean;
		case 114: return DbType.DateTime;
		case 116: case 115: return DbType.String;
		case 117: return DbType.Guid;
		default: return DbType.String;
        }
    }

	/// <summary>
	/// Reads what WriteString wrote: a byte count of 6 gives 6 / 2 - 1 = 2 characters, then the
	/// terminating character is read and discarded. The reader must decode two bytes per char, that
	/// is, use Encoding.Unicode.
	/// </summary>
	internal static string ReadString(BinaryReader reader)
    {
		int size = reader.ReadInt32();
		string result = new string(reader.ReadChars(size / 2 - 1));
		reader.ReadChar();
		return result;
    }

	/// <summary>
	/// Parameter block layout: an int32 count, then for each parameter a name as ReadString reads
	/// it, an int32 column code, and a value as ReadParameter reads it. The three outputs share
	/// indices.
	/// </summary>
	internal static void ReadParameters(BinaryReader reader, out ArrayList names, out DbType[] types, out ArrayList vals)
    {
		names = new ArrayList();
		vals = new ArrayList();

		int nums = reader.ReadInt32();

		types = new DbType[nums];
		for (int i = 0; i < nums; ++i)
        {
			names.Add(ReadString(reader));

			DbType dbType = ToDbType(reader.ReadInt32());
			types[i] = dbType;
			vals.Add(ReadParameter(dbType, reader));
		}
	}

	/// <summary>
	/// Decides whether a command returns rows. A trimmed line that starts with -- and contains
	/// $action$, in any case, marks an action query and is removed. Otherwise the first line that
	/// is not a comment decides: one starting with CREATE, ALTER, DROP or RENAME makes an action
	/// query.
	/// </summary>
	internal static unsafe string PrepareCommand(string command, bool* isActionQuery)
    {
		string trimmed = command.Trim();
		const string commentInit = "--";
		const string actionMarker = "$action$";

		string commandType = null;
		*isActionQuery = false;

		// Splitting on both \r and \n turns each \r\n into an empty entry, which the loop marks 0
		// and skips.
		string[] lines = trimmed.Split(new char[] { '\r', '\n' });
		int linesCount = lines.GetLength(0);
		int[] lineMarks = new int[linesCount];

		for (int i = 0; i < linesCount; ++i)
        {
			lineMarks[i] = 0;
			string line = lines[i].Trim();
			if (line.Length <= 0) continue;

			lineMarks[i] = 1;

			if (line.StartsWith(commentInit))
			{ 
				if (line.IndexOf(actionMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
					lineMarks[i] = 0;
					*isActionQuery = true;
				}
				continue;
			}

			if (commandType == null) commandType = line.ToUpper();
        }

		// With the marker present, the command is rebuilt from the non-empty lines, untrimmed,
		// joined by \r\n. For example, "-- $action$\r\nUPDATE t SET x = 1" becomes "UPDATE t SET x
		// = 1". Other comment lines stay in.
		if (*isActionQuery)
        {
			string commandMarked = null;
			bool isFirst = true;
			for (int i = 0; i < linesCount; ++i) 
				if (lineMarks[i] > 0)
				{
					if (isFirst)
                    {
						commandMarked = lines[i];
						isFirst = false;
                    }
					else
						commandMarked += "\r\n" + lines[i];
				}
			return commandMarked;
		}

		// Only a prefix of the first command line counts, after upper-casing: "  drop table t" is
		// an action query, while INSERT or UPDATE without the marker goes through ExecuteReader.
		if (commandType != null && (commandType.StartsWith("CREATE") || 
			commandType.StartsWith("ALTER") ||
			commandType.StartsWith("DROP") ||
			commandType.StartsWith("RENAME")))
			*isActionQuery = true;

		return trimmed;
    }

	/// <summary>
	/// Loads the provider assembly, builds the named connection type through its public
	/// parameterless constructor, sets the connection string and opens the connection. On success
	/// it returns a handle to a new Session. On failure it returns 0 and, when error is not null,
	/// stores a BSTR message there for the caller to free. The three input BSTRs are consumed.
	/// </summary>
	internal static unsafe long CreateAdoNetConnection(long context, char* assemblyRaw, char* typeRaw, char* connectionRaw, char** error)
	{
		string assemblyString = FromBstr(assemblyRaw);
		string typeString = FromBstr(typeRaw);
		string connectionString = FromBstr(connectionRaw);

		AdoNet.Session session = new AdoNet.Session();
		Exception exception = null;

		Assembly assembly = LoadAssembly(assemblyString);
		if (assembly == null)
        {
			if (error != null) *(long*)error = (long)ToBstr("Can't load assembly.");
			return 0;
        }

		// GetType returns null for an unknown type name, which leads to the "Can't create
		// connection." path.
		Type type = assembly.GetType(typeString);
		if (type != null)
        {
			ConstructorInfo ctor = type.GetConstructor(Type.EmptyTypes);
			session._connection = (System.Data.Common.DbConnection)ctor.Invoke(null);
		}

		if (session._connection == null)
		{
			if (error != null) *(long*)error = (long)ToBstr("Can't create connection.");
			return 0;
		}

		// A connection that fails to open is disposed here, so nothing is left for the caller to
		// close.
		try
		{
			session._connection.ConnectionString = connectionString;
			session._connection.Open();
			return AllocHandle(session);
		}
		catch (Exception e)
		{
			exception = e;
			session._connection.Dispose();
		}

		if (error != null) *(long*)error = (long)ToBstr(exception.Message);
		return 0;
	}

	/// <summary>
	/// The return values equal the ConnectionState flag values (Closed 0, Open 1, Connecting 2,
	/// Executing 4, Fetching 8, Broken 16). A combined state such as Open | Fetching, which is 9,
	/// matches none of the single tests and gives -1.
	/// </summary>
	internal static int GetStateAdoNetConnection(long context, long connection)
    {
		AdoNet.Session session = (AdoNet.Session)GetHandleTarget(connection);
		if (session._connection.State == ConnectionState.Broken) 
			return 16;
		if (session._connection.State == ConnectionState.Closed) 
			return 0;
		if (session._connection.State == ConnectionState.Connecting) 
			return 2;
		if (session._connection.State == ConnectionState.Executing) 
			return 4;
		if (session._connection.State == ConnectionState.Fetching) 
			return 8;
		int result = 1;
		if (session._connection.State != ConnectionState.Open)
			result = -result;
		return result;
	}

	/// <summary>
	/// Session.Close closes the reader, drops the command and closes the connection; the handle is
	/// then freed and is invalid afterwards.
	/// </summary>
	internal static void DeleteAdoNetConnection(long context, long connection)
    {
		((AdoNet.Session)GetHandleTarget(connection)).Close();
		FreeHandle(connection);
	}

	/// <summary>
	/// Drops only the session's reference to the command; an open reader stays usable.
	/// </summary>
	internal static void DeleteAdoNetCommand(long context, long connection)
    {
		((AdoNet.Session)GetHandleTarget(connection))._command = null;
	}

	internal static void CloseAdoNetReader(long context, long connection)
	{
		((AdoNet.Session)GetHandleTarget(connection)).CloseReader();
	}

	/// <summary>
	/// Fetches one row into a COM task-memory buffer in WriteRecord's layout and sets *result to
	/// whether a row was read. It returns a BSTR error message, empty on success. At the end of
	/// data, or on any error, the session's reader is closed, so a later call returns "Data reader
	/// is closed."
	/// </summary>
	internal static unsafe char* NextAdoNetRecord(long context, long connection, void** outputRaw, int* outputSizeRaw, bool* result)
    {
		if (outputRaw == null || outputSizeRaw == null || result == null) return ToBstr("Result buffer is invalid.");

		*(long*)outputRaw = 0;
		*outputSizeRaw = 0;
		*result = false;

		string error = "";
		AdoNet.Session session = (AdoNet.Session)GetHandleTarget(connection);
		if (session._reader == null) return ToBstr("Data reader is closed.");

		BinaryWriter writer = null;
		try
		{
			// Each call uses a new stream, so the buffer holds exactly one row and no end marker.
			MemoryStream stream = new MemoryStream();
			writer = new BinaryWriter(stream, Encoding.Unicode);

			*result = WriteRecord(session._reader, writer);
			writer.Close();
			writer = null;

			byte[] output = stream.ToArray();
			if (output != null && output.Length > 0)
			{ 
				// A row larger than 1 GiB (1,073,741,824 bytes) is refused with a message,
				// although the reader has already moved past it.
				if (output.LongLength > 1024 * 1024 * 1024)
				{
					error = "Result data is too large.";
				}
				else
				{
					int size = (int)output.LongLength;
					void* data = Marshal.AllocCoTaskMem(size).ToPointer();
					*(long*)outputRaw = (long)data;
					if (data != null)
					{
						*outputSizeRaw = size;
						Marshal.Copy(output, 0, new IntPtr(*(long*)outputRaw), size);
					}
				}
			}
		}
		catch (Exception exception)
		{
			error = exception.Message;
			session.CloseReader();
		}
		finally {
			// Runs on every exit, including the exception path where *result is still false. The
			// reader is therefore closed both at the end of data and after a failure, and
			// CloseReader tolerates the second call.
			if (*result == false) session.CloseReader();
			if (writer != null) writer.Close();
		}

		return ToBstr(error);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsType(object v)
	{
		return v as Type != null;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsString(object v)
	{
		return v as string != null;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsConnection(System.Data.Common.DbConnection v)
	{
		return v != null;
	}

	/// <summary>
	/// The Read* converters share one signature, so GetContextValueData can call them alike.
	/// </summary>
	internal static unsafe object ReadBinary(Wrappers.Callback callback, void* data, int size)
	{
		return ReadNativeBytes(data, size);
	}

	internal static unsafe object ReadGeom(Wrappers.Callback callback, void* data, int size)
	{
		byte[] bytes = ReadNativeBytes(data, size);
		return bytes == null ? null : CreateGeom(callback, bytes);
	}

	internal static unsafe object ReadGeomWkb(Wrappers.Callback callback, void* data, int size)
	{
		byte[] bytes = ReadNativeBytes(data, size);
		return bytes == null ? null : CreateGeomWkb(callback, bytes);
	}

	/// <summary>
	/// Reads up to the first NUL rather than up to size, so the host's buffer must be
	/// NUL-terminated; size only decides between null and a string. SetContextValueData appends
	/// that NUL when writing.
	/// </summary>
	internal static unsafe object ReadStringUnicode(Wrappers.Callback callback, void* data, int size)
	{
		return (size <= 0) ? null : Marshal.PtrToStringUni(new IntPtr(data));
	}

	/// <summary>
	/// Counterpart of SetContextValueData's Encoding.Default bytes for type 2; it also stops at the
	/// first NUL.
	/// </summary>
	internal static unsafe object ReadStringAnsi(Wrappers.Callback callback, void* data, int size)
	{
		return (size <= 0) ? null : Marshal.PtrToStringAnsi(new IntPtr(data));
	}

	internal static unsafe object ReadTile(Wrappers.Callback callback, void* data, int size)
	{
		byte[] bytes = ReadNativeBytes(data, size);
		return bytes == null ? null : CreateTile(callback, bytes);
	}

	/// <summary>
	/// Serialises the wrapper through its own GetData and stores the bytes under the given type;
	/// any other kind of object fails the cast with InvalidCastException.
	/// </summary>
	internal static void WriteGeom(Wrappers.Callback callback, int type, long context, int index, object value)
	{
		SetContextValueBytes(callback, type, context, index, GetGeomData((Geom)value));
	}

	internal static void WriteGeomWkb(Wrappers.Callback callback, int type, long context, int index, object value)
	{
		SetContextValueBytes(callback, type, context, index, GetGeomWkbData((GeomWkb)value));
	}

	internal static void WriteTile(Wrappers.Callback callback, int type, long context, int index, object value)
	{
		SetContextValueBytes(callback, type, context, index, GetTileData((Tile)value));
	}

	/// <summary>
	/// A null message means there is no error, and the method returns; otherwise the BSTR is
	/// consumed and thrown as a plain Exception.
	/// </summary>
	internal static unsafe void ThrowError(char* value)
	{
		if (value == null) return;
		throw new Exception(FromBstr(value));
	}

	internal static void ThrowInvalidOperation()
	{
		throw new Exception("Invalid API operation.");
	}

	/// <summary>
	/// Either map may be null, which registers a pair one way only. Dictionary.Add throws on a
	/// duplicate key, so each type may enter types once and each id may enter typesRev once.
	/// </summary>
	internal static void AddType(Dictionary<Type, int> types, Dictionary<int, Type> typesRev, Type type, int typeID)
	{
		if (types != null) types.Add(type, typeID);
		if (typesRev != null) typesRev.Add(typeID, type);
	}

	/// <summary>
	/// Ids 2 and 19 go only into the reverse map, so string always maps to id 3 and Geom to 18,
	/// while ids 2 and 19 still read back as string and Geom. Point ids add a size flag to the
	/// element id: 256 + 4 = 260 for Point&lt;float&gt;, 512 + 4 = 516 for Point3&lt;float&gt;, 768
	/// + 4 = 772 for Point4&lt;float&gt;.
	/// </summary>
	internal static void InitTypeMap()
	{
		Dictionary<Type, int> types = new Dictionary<Type, int>();
		Dictionary<int, Type> typesRev = new Dictionary<int, Type>();

		AddType(types, typesRev, typeof(byte[]), 1);
		AddType(null, typesRev, typeof(string), 2);
		AddType(types, typesRev, typeof(string), 3);
		AddType(types, typesRev, typeof(float), 4);
		AddType(types, typesRev, typeof(double), 5);
		AddType(types, typesRev, typeof(sbyte), 6);
		AddType(types, typesRev, typeof(byte), 7);
		AddType(types, typesRev, typeof(short), 8);
		AddType(types, typesRev, typeof(ushort), 9);
		AddType(types, typesRev, typeof(int), 10);
		AddType(types, typesRev, typeof(uint), 11);
		AddType(types, typesRev, typeof(long), 12);
		AddType(types, typesRev, typeof(ulong), 13);
		AddType(types, typesRev, typeof(bool), 14);
		AddType(types, typesRev, typeof(DateTime), 15);
		AddType(types, typesRev, typeof(Guid), 16);
		AddType(types, typesRev, typeof(Tile), 17);
		AddType(types, typesRev, typeof(Geom), 18);
		AddType(null, typesRev, typeof(Geom), 19);
		AddType(types, typesRev, typeof(GeomWkb), 20);
		AddType(types, typesRev, typeof(Point<float>), 260);
		AddType(types, typesRev, typeof(Point<double>), 261);
		AddType(types, typesRev, typeof(Point<sbyte>), 262);
		AddType(types, typesRev, typeof(Point<byte>), 263);
		AddType(types, typesRev, typeof(Point<short>), 264);
		AddType(types, typesRev, typeof(Point<ushort>), 265);
		AddType(types, typesRev, typeof(Point<int>), 266);
		AddType(types, typesRev, typeof(Point<uint>), 267);
		AddType(types, typesRev, typeof(Point<long>), 268);
		AddType(types, typesRev, typeof(Point<ulong>), 269);
		AddType(types, typesRev, typeof(Point3<float>), 516);
		AddType(types, typesRev, typeof(Point3<double>), 517);
		AddType(types, typesRev, typeof(Point3<sbyte>), 518);
		AddType(types, typesRev, typeof(Point3<byte>), 519);
		AddType(types, typesRev, typeof(Point3<short>), 520);
		AddType(types, typesRev, typeof(Point3<ushort>), 521);
		AddType(types, typesRev, typeof(Point3<int>), 522);
		AddType(types, typesRev, typeof(Point3<uint>), 523);
		AddType(types, typesRev, typeof(Point3<long>), 524);
		AddType(types, typesRev, typeof(Point3<ulong>), 525);
		AddType(types, typesRev, typeof(Point4<float>), 772);
		AddType(types, typesRev, typeof(Point4<double>), 773);
		AddType(types, typesRev, typeof(Point4<sbyte>), 774);
		AddType(types, typesRev, typeof(Point4<byte>), 775);
		AddType(types, typesRev, typeof(Point4<short>), 776);
		AddType(types, typesRev, typeof(Point4<ushort>), 777);
		AddType(types, typesRev, typeof(Point4<int>), 778);
		AddType(types, typesRev, typeof(Point4<uint>), 779);
		AddType(types, typesRev, typeof(Point4<long>), 780);
		AddType(types, typesRev, typeof(Point4<ulong>), 781);
		AddType(types, typesRev, typeof(Table), -2);

		Types.TypeMap._types = types;
		Types.TypeMap._typesRev = typesRev;
	}

	/// <summary>
	/// Unregistered types give -1, which GetValueSize counts as one component.
	/// </summary>
	internal static int GetTypeId(Type type)
	{
		int result = -1;
		return Types.TypeMap._types.TryGetValue(type, out result) ? result : -1;
	}

	internal static Type GetTypeById(int type)
	{
		Type result = null;
		return Types.TypeMap._typesRev.TryGetValue(type, out result) ? result : null;
	}

	/// <summary>
	/// Reads the component count from bits 8 and 9 of a type id: 256 gives 2, 512 gives 3, 768
	/// gives 4, and no bits give 1. For example, 517 &amp; 768 = 512, so Point3&lt;double&gt; has 3
	/// parts. Negative ids such as Table's -2 count as 1.
	/// </summary>
	internal static int GetValueSize(int type)
    {
		if (type < 0) return 1;

		int t = type & 768;
		
		if (t == 256) return 2;
		if (t == 512) return 3;

		return t == 768 ? 4 : 1;
    }

	/// <summary>
	/// Each scalar reader demands the exact byte size of its type and returns null otherwise;
	/// ReadFloat64 with size 4, for instance, gives null instead of reading 8 bytes.
	/// </summary>
	internal static unsafe object ReadFloat32(Wrappers.Callback callback, void* data, int size)
	{
		return size != 4 ? null : (object)(*(float*)data);
	}

	internal static unsafe object ReadFloat64(Wrappers.Callback callback, void* data, int size)
	{
		return size != 8 ? null : (object)(*(double*)data);
	}

	internal static unsafe object ReadInt8(Wrappers.Callback callback, void* data, int size)
	{
		return size != 1 ? null : (object)(*(sbyte*)data);
	}

	internal static unsafe object ReadUInt8(Wrappers.Callback callback, void* data, int size)
	{
		return size != 1 ? null : (object)(*(byte*)data);
	}

	internal static unsafe object ReadInt16(Wrappers.Callback callback, void* data, int size)
	{
		return size != 2 ? null : (object)(*(short*)data);
	}

	internal static unsafe object ReadUInt16(Wrappers.Callback callback, void* data, int size)
	{
		return size != 2 ? null : (object)(*(ushort*)data);
	}

	internal static unsafe object ReadInt32(Wrappers.Callback callback, void* data, int size)
	{
		return size != 4 ? null : (object)(*(int*)data);
	}

	internal static unsafe object ReadUInt32(Wrappers.Callback callback, void* data, int size)
	{
		return size != 4 ? null : (object)(*(uint*)data);
	}

	internal static unsafe object ReadInt64(Wrappers.Callback callback, void* data, int size)
	{
		return size != 8 ? null : (object)(*(long*)data);
	}

	internal static unsafe object ReadUInt64(Wrappers.Callback callback, void* data, int size)
	{
		return size != 8 ? null : (object)(*(ulong*)data);
	}

	/// <summary>
	/// Any nonzero byte reads as true.
	/// </summary>
	internal static unsafe object ReadBool(Wrappers.Callback callback, void* data, int size)
	{
		return size != 1 ? null : (object)(*(byte*)data != 0);
	}

	/// <summary>
	/// An object that is a ConverterNative is replaced by its native form; anything else passes
	/// through unchanged.
	/// </summary>
	internal static object ToNative(object obj)
	{
		if (obj == null) return null;
		ConverterNative converter = obj as ConverterNative;
		return converter == null ? obj : converter.ToNative();
	}

	internal static object ToObject(object obj)
	{
		if (obj == null) return null;
		ConverterObject converter = obj as ConverterObject;
		return converter == null ? obj : converter.ToObject();
	}

	/// <summary>
	/// Missing stands for an omitted optional argument in late-bound calls and is treated like
	/// null.
	/// </summary>
	internal static object GetArgument(object obj)
	{
		return (obj != null && obj.GetType() != typeof(Missing)) ? obj : null;
	}

	/// <summary>
	/// Missing or null gives the fallback; any other value must already be a boolean, or the cast
	/// throws.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool GetArgumentBool(object obj, bool missing)
	{
		return (obj != null && obj.GetType() != typeof(Missing)) ? (bool)obj : missing;
	}

	internal static double GetArgumentDouble(object obj, double missing)
	{
		return (obj != null && obj.GetType() != typeof(Missing)) ? 
			Convert.ToDouble(obj) : missing;
	}

	internal static string GetArgumentString(object obj, string missing)
	{
		return (obj != null && obj.GetType() != typeof(Missing)) ? 
			(string)obj : missing;
	}

	internal static double ToDouble(object obj)
	{
		return Convert.ToDouble(obj);
	}

	internal static double[] ToDoubleArray(object obj)
	{
		if (obj == null) return null;

		if (obj.GetType() == typeof(double[]))
			return (double[])obj;
		
		if (obj.GetType() == typeof(object[]))
			return Array.ConvertAll((object[])obj, new Converter<object, double>(ToDouble));

		return null;
	}

	/// <summary>
	/// Unwraps a ConverterNative first, then casts; a value that is not a Point&lt;double&gt;
	/// throws InvalidCastException. ToPoint3 and ToPoint4 follow the same steps.
	/// </summary>
	internal static Point<double> ToPoint(object obj)
	{
		object native = null;

		if (obj != null)
		{
			ConverterNative converter = obj as ConverterNative;
			if (converter == null)
				native = obj;
			else
				native = converter.ToNative();
		}

		return (Point<double>)native;
	}

	internal static Point<double>[] ToPointArray(object obj)
	{
		if (obj == null) return null;

		if (obj.GetType() == typeof(Point<double>[]))
			return (Point<double>[])obj;

		if (obj.GetType() == typeof(object[]))
			return Array.ConvertAll((object[])obj, new Converter<object, Point<double>>(ToPoint));

		return null;
	}

	internal static Point3<double> ToPoint3(object obj)
	{
		object native = null;

		if (obj != null)
		{
			ConverterNative converter = obj as ConverterNative;
			if (converter == null)
				native = obj;
			else
				native = converter.ToNative();
		}

		return (Point3<double>)native;
	}

	internal static Point3<double>[] ToPoint3Array(object obj)
	{
		if (obj == null) return null;

		if (obj.GetType() == typeof(Point3<double>[]))
			return (Point3<double>[])obj;

		if (obj.GetType() == typeof(object[]))
			return Array.ConvertAll((object[])obj, new Converter<object, Point3<double>>(ToPoint3));

		return null;
	}

	internal static Point4<double> ToPoint4(object obj)
	{
		object native = null;

		if (obj != null)
		{
			ConverterNative converter = obj as ConverterNative;
			if (converter == null)
				native = obj;
			else
				native = converter.ToNative();
		}

		return (Point4<double>)native;
	}

	internal static string ToStringValue(object obj)
	{
		return (string)obj;
	}

	/// <summary>
	/// A lone string becomes a one-element array. The elements of an object[] are cast, so a
	/// non-string element throws InvalidCastException.
	/// </summary>
	internal static string[] ToStringArray(object obj)
	{
		if (obj == null) return null;

		if (obj.GetType() == typeof(string[]))
			return (string[])obj;

		if (obj.GetType() == typeof(object[]))
			return Array.ConvertAll((object[])obj, new Converter<object, string>(ToStringValue));

		if (obj.GetType() == typeof(string))
			return new string[] { (string)obj };

		return null;
	}
	
	#endregion

	#region Type Casting
	/// <summary>
	/// Convert.ChangeType rounds to the nearest integer with ties to even, so ToPointOf&lt;int&gt;
	/// turns (1.6, 2.5) into (2, 2); a value outside T's range throws OverflowException.
	/// </summary>
	internal static T ChangeType<T>(object obj)
    {
		return (T)Convert.ChangeType(obj, typeof(T));
    }

	/// <summary>
	/// Every point converts through Point&lt;double&gt; first, so T must be a type that
	/// Convert.ChangeType can reach from double.
	/// </summary>
	internal static Point<T> ToPointOf<T>(object obj)
    {
		Point<double> value = ToPoint(obj);
		T y = ChangeType<T>(value.Y);
		T x = ChangeType<T>(value.X);
		return new Point<T>(x, y);
	}

	internal static Point3<T> ToPoint3Of<T>(object obj)
	{
		Point3<double> value = ToPoint3(obj);
		T z = ChangeType<T>(value.Z);
		T y = ChangeType<T>(value.Y);
		T x = ChangeType<T>(value.X);
		return new Point3<T>(x, y, z);
	}

	internal static Point4<T> ToPoint4Of<T>(object obj)
	{
		Point4<double> value = ToPoint4(obj);
		T w = ChangeType<T>(value.W);
		T z = ChangeType<T>(value.Z);
		T y = ChangeType<T>(value.Y);
		T x = ChangeType<T>(value.X);
		return new Point4<T>(x, y, z, w);
	}

	/// <summary>
	/// Reads the target and frees the handle in one step, so the handle is spent: 0 gives null, and
	/// any other value must not be used again.
	/// </summary>
	internal static object TakeHandleTarget(long handle)
	{
		object result = null;
		if (handle != 0)
		{
			result = GetHandleTarget(handle);
			FreeHandle(handle);
		}
		return result;
	}
	#endregion

	#region Utilities
	/// <summary>
	/// Uses the invariant culture, ignoring case; two nulls are equal, while null and a string are
	/// not.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EqualsIgnoreCase(string name, string nameSec)
    {
		return string.Equals(name, nameSec, StringComparison.InvariantCultureIgnoreCase);
    }

	/// <summary>
	/// Turns a zero-based index within a range starting at begin into an absolute position,
	/// throwing ArgumentOutOfRangeException through Error(qf) when it falls outside. With begin 10
	/// and end 15, index 4 gives 14 and index 5 throws.
	/// </summary>
	internal static unsafe int CheckIndex(int index, int begin, int end)
    {
		if (index < 0 || index + begin >= end) 
			Error(qf);
		return index + begin;
    }

	/// <summary>
	/// Row-major position in a grid of cx by cy cells: with cx 4, (x 1, y 2) gives 2 * 4 + 1 = 9.
	/// Either coordinate outside its range throws ArgumentOutOfRangeException.
	/// </summary>
	internal static unsafe int CheckIndex2D(int x, int y, int cx, int cy)
    {
		if (x < 0 || x >= cx) 
			Error(qf);
		if (y < 0 || y >= cy) 
			Error(qf);
		return y * cx + x;
    }

	/// <summary>
	/// Points are stored flat and interleaved: point i of a 2D array occupies elements 2i and 2i +
	/// 1, so point 3 sits at 6 and 7. The 3D and 4D helpers use strides of 3 and 4.
	/// </summary>
	internal static Point<T> GetPoint<T>(T[] values, int index)
    {
		index *= 2;
		return new Point<T>(values[index], values[index + 1]);
    }

	internal static void SetPoint<T>(T[] values, int index, Point<T> value)
    {
		index *= 2;
		values[index] = value.X;
		values[index + 1] = value.Y;
	}

	internal static Point3<T> GetPoint3<T>(T[] values, int index)
	{ 
		index *= 3;
		return new Point3<T>(values[index], values[index + 1], values[index + 2]);
	}

	/// <summary>
	/// Variant for XY pairs held apart from a separate Z array: the x and y of point i sit at 2i
	/// and 2i + 1, and its z at i.
	/// </summary>
	internal static Point3<T> GetPoint3<T>(T[] values, T[] zs, int index)
    {
		int xyIndex = index * 2;
		return new Point3<T>(values[xyIndex], values[xyIndex + 1], zs[index]);
	}

	internal static void SetPoint3<T>(T[] values, int index, Point3<T> value)
    {
		index *= 3;
		values[index] = value.X;
		values[index + 1] = value.Y;
		values[index + 2] = value.Z;
	}

	internal static Point4<T> GetPoint4<T>(T[] values, int index)
	{
		index *= 4;
		return new Point4<T>(values[index], values[index + 1], values[index + 2], values[index + 3]);
	}

	internal static void SetPoint4<T>(T[] values, int index, Point4<T> value)
    {
		index *= 4;
		values[index] = value.X;
		values[index + 1] = value.Y;
		values[index + 2] = value.Z;
		values[index + 3] = value.W;
	}

	/// <summary>
	/// A negative type throws ArgumentException, because qc has no case of its own in Error.
	/// </summary>
	internal static unsafe int CheckType(int type)
    {
		if (type < 0) Error(qc);
		return type;
    }

	#endregion

	#region Internal Maniold

	/// <summary>
	/// Builds a value set that holds only the names of the context's values, in the host's index
	/// order, which ReadValues and WriteValues rely on.
	/// </summary>
	internal static ValueSet ReadValueSet(Wrappers.Callback callback, long context)
    {
		ValueSet values = new ValueSet(callback);
		AddContextValues(values, context);
		return values;
    }

	/// <summary>
	/// Fills data by position, so the set must have been built from a context with the same layout:
	/// index i of the set reads index i of the context.
	/// </summary>
	internal static void ReadValues(ValueSet values, long context)
    {
		int size = values.Count;
		for (int i = 0; i < size; ++i)
        {
			values[i].Data = GetContextValueData(values.GetCallback(), context, i);
        }
    }

	/// <summary>
	/// Sets each value's CLR type from the host's type id. Tables also get their data when
	/// readTables is set; other values keep no data.
	/// </summary>
	internal static void ReadValueTypes(ValueSet values, long context, bool readTables)
    {
		int size = values.Count;
		for (int i = 0; i < size; ++i)
        {
			Value value = values[i];
			Type type = GetContextValueType(values.GetCallback(), context, i);
			value.SetType(type);
			if (type == typeof(Table) && readTables)
			{
                value.Data = GetContextValueData(values.GetCallback(), context, i);
			}
		}
    }

	/// <summary>
	/// Writes every value back by index under its raw type id; SetContextValueData chooses the byte
	/// form from the value's own CLR type.
	/// </summary>
	internal static void WriteValues(ValueSet values, long context)
    {
		int size = values.Count;
		for (int i = 0; i < size; ++i)
		{
			Value value = values[i];
			SetContextValueData(values.GetCallback(), value.TypeRaw, context, i, value.Data);

		}
	}

	/// <summary>
	/// A null callback gives no context, while the overload that takes a raw callback context
	/// always builds one.
	/// </summary>
	internal static Context CreateCallarenContext(Wrappers.Callback callback)
	{
		return callback == null ? null : new Context(callback);
	}

	internal static Context CreateCallarenContext(long callbackCtx)
	{
		return new Context(Wrappers.Callback.Create(callbackCtx));
	}

	internal static Geom CreateGeom(Wrappers.Callback callback, byte[] data)
	{
		return new Geom(callback, data);
	}

	internal static GeomWkb CreateGeomWkb(Wrappers.Callback callback, byte[] data)
	{
		return new GeomWkb(callback, data);
	}

	internal static PointWrapper CreatePoint(double x, double y)
	{
		return new PointWrapper(x, y);
	}

	internal static Point3Wrapper CreatePoint3(double x, double y, double z)
	{
		return new Point3Wrapper(x, y, z);
	}

	internal static Point4Wrapper CreatePoint4(double x, double y, double z, double w)
	{
		return new Point4Wrapper(x, y, z, w);
	}

	internal static Tile CreateTile(Wrappers.Callback callback, byte[] data)
	{
		return new Tile(callback, data);
	}

	internal static Table CreateTable(Wrappers.Callback callback, long handle)
	{
		return new Table(callback, handle);
	}

	internal static ValueSet CreateValueSet(Wrappers.Callback callback)
	{
		return new ValueSet(callback);
	}

	internal static ValueSet CopyValueSet(ValueSet values, bool copyData)
    {
		return values.CreateCopy(copyData);
    }

	internal static byte[] GetGeomData(Geom geom)
	{
		return geom.GetData();
	}

	internal static byte[] GetGeomWkbData(GeomWkb geom)
	{
		return geom.GetData();
	}

	internal static byte[] GetTileData(Tile tile)
	{
		return tile.GetData();
	}

	internal static long GetTableHandle(Table table)
	{
		return table.GetHandle();
	}

	internal static int GetValueCount(ValueSet values)
	{
		return values.Count;
	}

	internal static object GetValueData(ValueSet values, int index)
	{
		return values[index].Data;
	}

	internal static Type GetValueType(ValueSet values, int index)
	{
		return values[index].TypeClr;
	}

	internal static void SetValueData(ValueSet values, int index, object data)
	{
		values[index].Data = data;
	}
	#endregion

	#region External
	/// <summary>
	/// Each context owns a Data map that GetScriptEngine fills with one runtime per language, so
	/// those runtimes live as long as this handle.
	/// </summary>
	internal static long CreateContext()
	{
		Scripting.Context context = new Scripting.Context();
		return AllocHandle(context);
	}

	internal static void DeleteContext(long context)
	{
		FreeHandle(context);
	}

	/// <summary>
	/// Creates an instance of the named class when it derives from UserControl and has a public
	/// parameterless constructor; both BSTRs are consumed. Any failed step gives handle 0, because
	/// AllocHandle maps null to 0. An exception from the constructor propagates wrapped in
	/// TargetInvocationException.
	/// </summary>
	internal static unsafe long CreateUserControl(long context, char* nameRaw, char* nameTypeRaw)
	{
		string name = FromBstr(nameRaw);
		string typeName = FromBstr(nameTypeRaw);
		object result = null;

		Assembly assembly = LoadAssembly(name);
		if (assembly != null)
		{
			Type type = assembly.GetType(typeName);
			if (type != null && type.IsClass && type.IsSubclassOf(typeof(UserControl)))
			{
				ConstructorInfo ctor = type.GetConstructor(Type.EmptyTypes);
				if (ctor != null) result = ctor.Invoke(null);
			}
		}
		return AllocHandle(result);
    }

	internal static void DeleteUserControl(long context, long control)
	{
		FreeHandle(control);
	}

	/// <summary>
	/// The host's alias wins when it is non-empty; otherwise the name is used unchanged.
	/// </summary>
	internal static string ResolveAssemblyName(Wrappers.Callback callback, string name)
    {
		string assemblyAlias = ResolveAlias(callback, name);
		return assemblyAlias == null || assemblyAlias.Length <= 0 ? name : assemblyAlias;
    }

	/// <summary>
	/// Scans only the header of the script: blank lines are skipped, and the first non-empty line
	/// that does not start with the comment prefix ends the scan. A line such as "// $reference:
	/// Foo.dll", with the key matched in any case, contributes "Foo.dll", or its host alias if one
	/// exists. Null code or an empty prefix gives an empty list.
	/// </summary>
	internal static List<string> GetScriptReferences(string code, string comment, Wrappers.Callback callback)
    {
		List<string> result = new List<string>();

		if (code != null && comment != null && comment.Length > 0)
		{
			const string key = "$reference:";
			string[] codeLines = code.Split(new char[] { '\r', '\n' });
			for (int i = 0; i < codeLines.Length; i++)
			{
				string line = codeLines[i].Trim();
				if (line.Length <= 0) continue;
				if (!line.StartsWith(comment)) break;

				int pos = line.IndexOf(key, StringComparison.OrdinalIgnoreCase);
				if (pos >= 0)
                {
					string fileName = line.Substring(key.Length + pos).Trim();
					if (fileName.Length > 0)
					{
                        string fileNameAlias = ResolveAlias(callback, fileName);

						if (fileNameAlias != null && fileNameAlias.Length > 0)
							result.Add(fileNameAlias);
						else
							result.Add(fileName);
					}
				}
			}
		}

		return result;
    }

	/// <summary>
	/// Only a path whose file name is fsharp.compiler.codedom, with or without .dll, is tried. The
	/// provider type is found by full name and built with its parameterless constructor. Every
	/// failure, including a throwing constructor, gives null.
	/// </summary>
	internal static CodeDomProvider CreateFSharpProvider(string name)
	{
		if (!IsFileName(name, "fsharp.compiler.codedom") && !IsFileName(name, "fsharp.compiler.codedom.dll")) return null;

		Assembly assembly = LoadAssembly(name);
		if (assembly == null) return null;

		Type codeDomProvider = assembly.GetType("Microsoft.FSharp.Compiler.CodeDom.FSharpCodeProvider");
		if (codeDomProvider == null) return null;
		
		ConstructorInfo ctor = codeDomProvider.GetConstructor(Type.EmptyTypes);
		if (ctor == null) return null;

		try 
		{ 
			return (CodeDomProvider)ctor.Invoke(null); 
		}
		catch (Exception) 
		{
		}

		return null;
	}

	/// <summary>
	/// Joins the message with those of up to four inner exceptions, each on a new line after "\r\n
	/// ". Deeper inner exceptions are dropped, and inner exceptions with empty messages are skipped
	/// but still count toward the four.
	/// </summary>
	internal static string GetExceptionMessage(Exception exception)
    {
		string error = exception.Message;

		for (int i = 0; i < 4; ++i)
        {
			exception = exception.InnerException;
			if (exception == null) break;
			if (exception.Message != null && exception.Message.Length > 0)
            {
				error += "\r\n " + exception.Message;
            }
		}
		return error;
    }

	/// <summary>
	/// Finds the first non-abstract, non-generic method named name, ignoring case, in the order
	/// GetMethods returns. A method with parameters matches only when pars has the same length and
	/// each parameter type is assignable from the matching entry. A parameterless method matches
	/// only when pars is null or empty. A null entry in pars never matches, because
	/// IsAssignableFrom(null) is false.
	/// </summary>
	internal static MethodInfo FindMethod(Type type, string name, Type[] pars, BindingFlags flags)
	{
		MethodInfo[] methods = type.GetMethods(flags);
		for (int i = 0; i < methods.Length; i++)
		{
			MethodInfo method = methods[i];
			if (method.IsAbstract || method.IsGenericMethod) continue;
			if (method.Name == null || !method.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
			
			ParameterInfo[] p = method.GetParameters();
			if (p != null)
			{
				int n = p.Length;
				if (n != 0)
				{
					if (pars == null) continue;
					int cpars = pars.Length;
					if (cpars != n) continue;
					bool matches = true;
					for (int j = 0; j < cpars; j++)
					{
						Type dest = p[j].ParameterType;
						Type src = pars[j];
						if (!dest.IsAssignableFrom(src))
						{
							matches = false;
							break;
						}
					}
					if (!matches) continue;

					return method;
				}
			}

			if (pars == null || pars.Length == 0) return method;
		}

		return null;
	}

	/// <summary>
	/// Searches instance methods only, public and non-public; static methods need the four-argument
	/// overload.
	/// </summary>
	internal static MethodInfo FindMethod(Type type, string name, Type[] pars)
    {
		return FindMethod(type, name, pars, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
	}

	/// <summary>
	/// Gives the script its Context through a static member named Callaren. A field whose type
	/// accepts Context is used first; failing that, a static property with a public setter. With
	/// neither, nothing happens and no error is reported.
	/// </summary>
	internal static void SetScriptContext(Type type, Context context)
    {
		FieldInfo field = type.GetField("Callaren", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);
		if (field != null && field.FieldType.IsAssignableFrom(typeof(Context)))
        {
			field.SetValue(null, context);
			return;
        }

		PropertyInfo property = type.GetProperty("Callaren", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);
		if (property != null && property.CanWrite && property.PropertyType.IsAssignableFrom(typeof(Context)))
        {
			// GetSetMethod() returns only a public setter, so a property with a non-public setter
			// stays unset.
			MethodInfo setMethod = property.GetSetMethod();
			if (setMethod != null)
            {
				setMethod.Invoke(null, new object[] { context });
            }
        }
    }

	/// <summary>
	/// Compiles in memory a subclass of the hosting ErrorListener. It appends each reported error
	/// that is not Ignore to its public Builder as "[line:column] message", with " [Warning]" added
	/// for warnings. The compile references the given assembly's file, and the type is found by
	/// name. Any failure gives null, and the session then compiles without a listener.
	/// </summary>
	internal static Type CreateErrorListenerType(Assembly assemblyScripting)
    {
		const string code =
			"using S = Microsoft.Scripting;\r\n" +
			"using H = Microsoft.Scripting.Hosting;\r\n" +
			"namespace Internal {\r\n" +
			"public class ErrorListenerImpl: H.ErrorListener {\r\n" +
			"public System.Text.StringBuilder Builder;\r\n" +
			"public ErrorListenerImpl() { Builder = new System.Text.StringBuilder(); }\r\n" +
			"public override void ErrorReported(H.ScriptSource source, System.String message, S.SourceSpan span, System.Int32 code, S.Severity severity) {\r\n" +
			"  if (severity == S.Severity.Ignore) return;\r\n" +
			"  Builder.AppendFormat(\"[{0}:{1}] {2}{3}\", span.Start.Line, span.Start.Column, message, severity == S.Severity.Warning? \" [Warning]\": \"\");\r\n" +
			"  Builder.AppendLine();\r\n" +
			"}\r\n" +
			"}\r\n" +
			"}\r\n";
		try
		{
			if (assemblyScripting == null) return null;

			CodeDomProvider provider = CodeDomProvider.CreateProvider("c#");
			if (provider == null) return null;

            CompilerParameters parameters = new CompilerParameters();
            string executable = assemblyScripting.Location;
            if (executable != null && executable.Length > 0) parameters.ReferencedAssemblies.Add(executable);
            parameters.GenerateInMemory = true;

            CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { code });
			if (results == null) return null;

			Assembly assemblyErrorListener = null;
			try
			{
				assemblyErrorListener = results.CompiledAssembly;
			}
			catch (Exception)
			{
			}

            if (assemblyErrorListener == null) return null;

            using (Scripting.AssemblyBinder binder = new Scripting.AssemblyBinder(assemblyScripting))
				return assemblyErrorListener.GetType("Internal.ErrorListenerImpl", false, true); // throwOnError=false, ignoreCase=true
		}
        catch (Exception)
        {
        }
		return null;
    }

	/// <summary>
	/// Compiles code in memory and returns "" with assembly set, or an error text with assembly
	/// null. For language "fs" an F# CodeDom provider is sought among the reference files and then
	/// at the host's alias for fsharp.compiler.codedom.dll. Other names go to
	/// CodeDomProvider.CreateProvider, which throws for an unknown language.
	/// </summary>
	internal static string CompileScript(string lang, string code, string comment, Wrappers.Callback callback, out Assembly assembly)
	{
		assembly = null;

		List<string> files = GetScriptReferences(code, comment, callback);

		CodeDomProvider provider = null;

		if (lang.Equals("fs", StringComparison.OrdinalIgnoreCase))
        {
			foreach (string file in files)
            {
				provider = CreateFSharpProvider(file);
				if (provider != null) break;
            }

			if (provider == null) provider = CreateFSharpProvider(ResolveAlias(callback, "fsharp.compiler.codedom.dll"));
		}
		else
        {
			provider = CodeDomProvider.CreateProvider(lang);
        }

		if (provider == null)
			return "Can't create script engine.";

		CompilerParameters parameters = new CompilerParameters();

		// Referencing the executing assembly's file lets the script compile against types defined
		// in this assembly; every $reference file is added after it.
		string executable = Assembly.GetExecutingAssembly().Location;
		if (executable != null && executable.Length > 0) parameters.ReferencedAssemblies.Add(executable);

		foreach (string file in files) parameters.ReferencedAssemblies.Add(file);

		parameters.GenerateInMemory = true;

		CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { code });

		if (results == null)
			return "Error compiling script.";

		try
		{
			assembly = results.CompiledAssembly;
		}
		catch (Exception) {}

		if (assembly == null)
		{
			// Each diagnostic becomes one line, "[line:column] text" or "[line:column] [Warning]
			// text", for example "[3:5] ; expected"; the trailing line break is trimmed at the
			// end.
			StringBuilder error = new StringBuilder();

            if (results.Errors != null && results.Errors.HasErrors)
            { 
                foreach (object obj in results.Errors)
			    {
				    CompilerError compilerError = obj as CompilerError;
				    if (compilerError != null && compilerError.ErrorText.Length > 0)
					    error.Append(string.Format
						    (
							    "[{0}:{1}] {2}{3}\r\n", 
							    compilerError.Line, 
							    compilerError.Column,
							    compilerError.IsWarning ? "[Warning] " : "",
							    compilerError.ErrorText
						    ));
			    }
            }

			if (error.Length > 0) return error.ToString().TrimEnd();
			return "Error compiling script.";
		}

		return "";
	}

	/// <summary>
	/// Finds the class named Script, ignoring case, gives it the Context through SetScriptContext,
	/// then calls a static Main. FindMethod is given no parameter types, so only a parameterless
	/// Main qualifies. An exception from Main arrives wrapped in TargetInvocationException, so the
	/// message starts with the wrapper's text, followed by the script's own.
	/// </summary>
	internal static string RunScriptEntry(Assembly assembly, Wrappers.Callback callback)
    {
		if (assembly == null)
			return "Can't run script, assembly is invalid or missing.";

		try
		{
			Type type = assembly.GetType("Script", false, true);
			if (type == null)
				return "Can't run script, no entry point (Script).";

			SetScriptContext(type, CreateCallarenContext(callback));

			MethodInfo method = FindMethod(type, "Main", null, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);
			if (method == null)
				return "Can't run script, no entry point (Script.Main).";

			method.Invoke(null, null);
		}
		catch (Exception e)
		{
			return GetExceptionMessage(e);
		}

		return "";
	}

	internal static string RunScriptFromAssembly(string name, Wrappers.Callback callback)
    {
		string nameAlias = ResolveAlias(callback, name);
		return RunScriptEntry(LoadAssembly(nameAlias == null || nameAlias.Length <= 0 ? name : nameAlias), callback);

	}

	/// <summary>
	/// Accepts only an assembly file named ironpython or ironpython.dll, then calls the static
	/// parameterless IronPython.Hosting.Python.CreateRuntime by reflection; every failure gives
	/// null.
	/// </summary>
	internal static object CreateIronPythonRuntime(string name)
	{
		if (!IsFileName(name, "ironpython") && !IsFileName(name, "ironpython.dll"))
			return null;

		Assembly assembly = LoadAssembly(name);
		if (assembly == null) return null;

		Type type = assembly.GetType("IronPython.Hosting.Python", false, true);
		if (type == null) return null;

		MethodInfo func = type.GetMethod("CreateRuntime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, Type.EmptyTypes, null);
		if (func == null) return null;

		try
		{
			return func.Invoke(null, null);
		}
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Same steps as CreateIronPythonRuntime, for an assembly named ironruby or ironruby.dll and
    /// the type IronRuby.Ruby.
    /// </summary>
    internal static object CreateIronRubyRuntime(string name)
    {
		if (!IsFileName(name, "ironruby") && !IsFileName(name, "ironruby.dll"))
			return null;

		Assembly assembly = LoadAssembly(name);
		if (assembly == null) return null;

		Type type = assembly.GetType("IronRuby.Ruby", false, true);
		if (type == null) return null;
		
		MethodInfo func = type.GetMethod("CreateRuntime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, Type.EmptyTypes, null);
		if (func == null) return null;

		try
		{
			return func.Invoke(null, null);
		}
        catch (Exception)
        {
        }

        return null;
    }

	/// <summary>
	/// Languages with a runtime factory take the dynamic path. Any other name, including "",
	/// returns null, and the caller then treats it as a CodeDom language.
	/// </summary>
	internal static unsafe delegate*<string, object> GetRuntimeFactory(string lang)
    {
        if (lang == null) return null;

        if (lang.Equals("ironpython", StringComparison.OrdinalIgnoreCase))
		    return &CreateIronPythonRuntime;
		if (lang.Equals("ironruby", StringComparison.OrdinalIgnoreCase))
			return &CreateIronRubyRuntime;
		return null;
	}

	/// <summary>
	/// This file name goes through ResolveAssemblyName, so a host alias can redirect it to another
	/// path.
	/// </summary>
	internal static string GetRuntimeAssemblyName(string lang)
    {
        if (lang == null) return null;

        if (lang.Equals("ironpython", StringComparison.OrdinalIgnoreCase))
			return "ironpython.dll";
		if (lang.Equals("ironruby", StringComparison.OrdinalIgnoreCase))
			return "ironruby.dll";
		return null;
	}

	internal static unsafe string RunScriptCode(Scripting.Context context, string lang, string code, string comment, bool* compiled, Wrappers.Callback callback)
    {
        if (lang == null) lang = "";

		delegate*<string, object> initializer = GetRuntimeFactory(lang);
		if (initializer != null)
			return RunDynamicScriptCode(context, lang, code, comment, compiled, callback, initializer);

        return RunCompiledScriptCode(lang, code, comment, compiled, callback);
    }

	/// <summary>
	/// The name BSTR is consumed. The check accepts a static Main with at most one parameter, while
	/// RunScriptEntry itself calls only a parameterless Main.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HasScriptObject(long context, char* nameRaw)
	{
		string name = FromBstr(nameRaw);

		Assembly assembly = LoadAssembly(name);
		if (assembly == null) return false;

		Type type = assembly.GetType("Script", false, true);
		if (type == null) return false;

		MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);
		for (int i = 0; i < methods.Length; i++)
		{
			MethodInfo method = methods[i];

			if (method.IsAbstract) continue;
			if (method.IsConstructor) continue;
			if (!method.IsStatic) continue;
			if (method.Name == null) continue;

			if (method.Name.Equals("Main", StringComparison.OrdinalIgnoreCase))
			{
				ParameterInfo[] p = method.GetParameters();
				if (p != null && p.Length > 1) continue;

				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// All three incoming BSTRs are consumed. When errorsRaw is given, it always receives a new
	/// BSTR with the error text, empty on success, and success means that text is empty. A full
	/// garbage collection runs before returning.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool RunScript(long context, char* langRaw, char* codeRaw, char* commentRaw, char** errorsRaw, bool* compiled, long callbackCtx)
	{
		string comment = FromBstr(commentRaw);
		string code = FromBstr(codeRaw);
		string lang = FromBstr(langRaw);

		string error = RunScriptCode((Scripting.Context)GetHandleTarget(context), lang, code, comment, compiled, Wrappers.Callback.Create(callbackCtx));
		if (errorsRaw != null)
			*(long*)errorsRaw = (long)ToBstr(error);

		bool result = error.Length <= 0;
		GC.Collect();

		return result;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool RunScriptAssembly(long context, char* nameRaw, char** errorsRaw, long callbackCtx)
	{
		string name = FromBstr(nameRaw);

		string error = RunScriptFromAssembly(name, Wrappers.Callback.Create(callbackCtx));
		if (errorsRaw != null)
			*(long*)errorsRaw = (long)ToBstr(error);

		bool result = error.Length <= 0;
		GC.Collect();

		return result;
	}

	/// <summary>
	/// Wraps the host callback in a Context behind a handle; DeleteScriptRoot frees it.
	/// </summary>
	internal static long CreateScriptRoot(long context, long callbackCtx)
	{
		return AllocHandle(CreateCallarenContext(callbackCtx));
	}

	internal static void DeleteScriptData(long context, long data)
	{
		FreeHandle(data);
	}

	internal static void DeleteScriptRoot(long context, long root)
	{
		FreeHandle(root);
	}

	/// <summary>
	/// A zero context gives an empty set; otherwise names and types come from the host, but no
	/// data.
	/// </summary>
	internal static ValueSet CreateValueSetTypes(Wrappers.Callback callback, long context)
    {
		ValueSet result = CreateValueSet(callback);
		if (context != 0)
        {
			AddContextValues(result, context);
			ReadValueTypes(result, context, false);
        }
		return result;
	}

	/// <summary>
	/// Binds entry, written as Namespace.Type.Method, to a static method. Its parameters must match
	/// the types of the ins values one for one, exactly and with no out parameters, and its return
	/// type must equal that of the single outs value. expression is assigned before any check, so
	/// after a failure the caller holds an object with no method, which EvaluateExpression skips.
	/// </summary>
	internal static string CreateAssemblyExpression(Assembly assembly, string entry, long ins, long outs, Wrappers.Callback callback, ref Scripting.Expression expression)
	{
		if (assembly == null)
			return "Can't create expression, assembly is invalid or missing.";

		try
		{
			Scripting.Expression result = new Scripting.Expression();
			expression = result;
			result._callback = callback;
			result._ins = CreateValueSetTypes(expression._callback, ins);
			result._outs = CreateValueSetTypes(expression._callback, outs);

			if (GetValueCount(expression._outs) != 1)
				return "Expression should return single value.";

			int cins = GetValueCount(expression._ins);

			string typeName = "";
			string methodName = entry;

			// Splits at the last dot: "Calc.Ops.Area" gives type "Calc.Ops" and method "Area". A
			// name without a dot has no type and is rejected as an invalid entry point.
			int pos = entry.LastIndexOf('.');
			if (pos >= 0)
			{
				typeName = entry.Substring(0, pos);
				methodName = entry.Substring(pos + 1);
			}

			if (typeName.Length > 0 && methodName.Length > 0)
			{
				Type type = assembly.GetType(typeName, false, true);
				if (type == null)
					return string.Format("Can't run script, no entry point type ({0}).", typeName);

				bool strictName = false, strictType = false;

				MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);
				for (int i = 0; i < methods.Length; i++)
				{
					MethodInfo method = methods[i];

					if (method.IsAbstract) continue;
					if (method.IsConstructor) continue;
					if (!method.IsStatic) continue;
					if (method.Name == null) continue;

					if (method.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase))
					{
						strictName = true;

						ParameterInfo[] p = method.GetParameters();
						int cparam = p == null ? 0 : p.Length;

						if (cins != cparam)  
							continue;

						strictType = true;

						if (cins > 0)
						{
							bool skip = false;
							for (int j = 0; j < cins; ++j)
								if (p[j].IsOut || p[j].ParameterType != GetValueType(expression._ins, j))
								{
									skip = true;
									break;
								}
							
							if (skip) continue;
						}

						if (method.ReturnType != GetValueType(expression._outs, 0))
							continue;

						result._method = method;
						break;
					}
				}

				if (result._method == null)
                {
					// The most specific failure is reported. A same-named method with the right
					// count means a type mismatch; a same-named method alone means a wrong
					// parameter count. An example message is "Can't run script, type mismatch
					// (Calc.Ops.Area)."
					string error = strictType ? "type mismatch" : strictName ? "wrong number of parameters" : "no entry point";
					return string.Format("Can't run script, {1} ({0}).", entry, error);
				}

				SetScriptContext(type, CreateCallarenContext(result._callback));
            }
			else
			{
				return "Invalid entry point.";
			}
		}
        catch (Exception exception)
        {
			return GetExceptionMessage(exception);
        }

        return "";
	}

	internal static string CreateNamedAssemblyExpression(string name, string entry, long ins, long outs, Wrappers.Callback callback, ref Scripting.Expression expression)
    {
		string nameAlias = ResolveAlias(callback, name);
		return CreateAssemblyExpression(LoadAssembly(nameAlias == null || nameAlias.Length <= 0 ? name : nameAlias), entry, ins, outs, callback, ref expression);
	}

	/// <summary>
	/// Looks up entry as a variable of the executed scope and stores it as the function to call,
	/// and binds the Callaren variable in the scope. _method becomes the operations object's
	/// Invoke(object, object[]), so evaluation calls Invoke(function, arguments).
	/// </summary>
	internal static string CreateDynamicExpression(object scope, object operations, string entry, long ins, long outs, Wrappers.Callback callback, ref Scripting.Expression expression)
    {
        if (scope == null || operations == null)
			return "Can't create expression, compiled code is invalid or missing.";

        try
        {
			Scripting.Expression result = new Scripting.Expression();
			expression = result;
			result._callback = callback;
			result._ins = CreateValueSetTypes(expression._callback, ins);
			result._outs = CreateValueSetTypes(expression._callback, outs);

			if (GetValueCount(expression._outs) != 1)
				return "Expression should return single value.";

            Type scopeType = scope.GetType();
			result._entryFunc = FindMethod(scopeType, "GetVariable", new Type[] { typeof(string) }).Invoke(scope, new object[] { entry });

			if (result._entryFunc == null)
				return string.Format("Can't run script, no entry point ({0}).", entry);

            scopeType.GetMethod("SetVariable", new Type[] { typeof(string), typeof(object) }).Invoke(scope, new object[] { "Callaren", CreateCallarenContext(expression._callback) });

			result._method = operations.GetType().GetMethod("Invoke", new Type[] { typeof(object), typeof(object[]) });

			result._operations = operations;

			return "";
        }
		catch (Exception exception)
        {
			return GetExceptionMessage(exception);
        }
    }

	internal static unsafe string CreateScriptExpression(Scripting.Context context, string lang, string code, string comment, string entry, long ins, long outs, Wrappers.Callback callback, ref Scripting.Expression expression)
	{
		if (lang == null) lang = "";

		delegate*<string, object> initializer = GetRuntimeFactory(lang);
		if (initializer != null)
			return CreateDynamicScriptExpression(context, lang, code, comment, entry, ins, outs, callback, ref expression, initializer);

        return CreateCompiledScriptExpression(lang, code, comment, entry, ins, outs, callback, ref expression);
    }

	/// <summary>
	/// Each call makes fresh copies of the input and output sets. The input values become
	/// positional arguments in set order, and the result is stored as output 0 and written to
	/// outsContext when that is nonzero. Any exception ends the call silently.
	/// </summary>
	internal static void EvaluateExpression(Scripting.Expression expression, long insContext, long outsContext)
	{
		try
		{
			if (expression == null || expression._method == null) return;

			ValueSet ins = CopyValueSet(expression._ins, false);
			if (insContext != 0) ReadValues(ins, insContext);

			object[] pars = null;
			int cins = GetValueCount(ins);
			if (cins > 0)
			{
				pars = new object[cins];
				for (int i = 0; i < cins; ++i)
					pars[i] = GetValueData(ins, i);
			}

			object result = null;
			object entryFunc = expression._entryFunc;
			if (entryFunc == null)
				result = expression._method.Invoke(null, pars);
            else
            {
				// For dynamic scripts, the function object and the argument array become the two
				// arguments of the operations' Invoke.
				result = expression._method.Invoke(expression._operations, new object[] { entryFunc, pars });

			}

			ValueSet outs = CopyValueSet(expression._outs, false);
			SetValueData(outs, 0, result);
			if (outsContext != 0) WriteValues(outs, outsContext);
		}
		catch (Exception)
		{ 
		}
	}

	internal static void DeleteScriptExpression(long context, long expression)
	{
		FreeHandle(expression);
	}

	internal static void EvaluateScriptExpression(long context, long expression, long ins, long outs)
	{
		EvaluateExpression((Scripting.Expression)GetHandleTarget(expression), ins, outs);
	}

	/// <summary>
	/// Only languages with a runtime factory have interactive sessions; others get an explanatory
	/// message and no session.
	/// </summary>
	internal static unsafe string CreateScriptSession(Scripting.Context context, string lang, Wrappers.Callback callback, ref Scripting.Session session)
    {
        if (lang == null) lang = "";

        delegate*<string, object> initializer = GetRuntimeFactory(lang);
		if (initializer != null)
			return CreateDynamicScriptSession(context, lang, callback, ref session, initializer);

        return "Script engine doesn't support interactive mode.";
    }

	/// <summary>
	/// Compiles and runs code in the session's persistent scope and returns the engine's formatted
	/// result through result. The reflection lookups for source creation, Compile, Execute and
	/// Format are cached in the session on first use, and every later call reuses them.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool EvaluateScriptSession(Scripting.Session session, string code, ref string result, long* table)
	{
		try
		{
			if (session._engineCreateSource == null) session._engineCreateSource = session._engine.GetType().GetMethod("CreateScriptSourceFromString", new Type[] { typeof(string) });

			object source = session._engineCreateSource.Invoke(session._engine, new object[] { code });
			if (source == null) 
            {
				result = "Can't evaluate script, error serializing source.";
				return false;
            }

			Type sourceType = source.GetType();

			if (session._sourceCompile == null)
			{ 
				// Compile is chosen with the listener parameter when a listener exists, so the
				// cached method matches how it is invoked below.
				if (session._errorListener != null)
					session._sourceCompile = sourceType.GetMethod("Compile", new Type[] { session._errorListenerType });
				else
					session._sourceCompile = sourceType.GetMethod("Compile", Type.EmptyTypes);
			}

			object compiled = null;

			if (session._errorListener != null) 
			{
				// The listener's text is cleared before each compile, so only this input's
				// messages are reported.
				StringBuilder builder = session._errorListenerBuilder;
				if (builder != null) builder.Clear();

				compiled = session._sourceCompile.Invoke(source, new object[] { session._errorListener });
			}
			else 
			{
				compiled = session._sourceCompile.Invoke(source, null);
			}
			
			// A null compiled result reports the listener's messages, trailing newline trimmed, or
			// a generic text when there are none.
			if (compiled == null)
			{
				StringBuilder builder = session._errorListenerBuilder;
				if (builder != null && builder.Length > 0) result = session._errorListenerBuilder.ToString().TrimEnd();
				if (result.Length <= 0) result = "Error compiling script.";
				return false;
			}

			Type compiledType = compiled.GetType();
			// Execute is found by the scope's runtime type. The same scope object is passed on
			// every call, so definitions from earlier inputs stay visible.
			if (session._scriptExecute == null) session._scriptExecute = FindMethod(compiledType, "Execute", new Type[] { session._scope.GetType() });

			object executed = session._scriptExecute.Invoke(compiled, new object[] { session._scope });

			if (session._operationsFormat == null) session._operationsFormat = session._operations.GetType().GetMethod("Format", new Type[] { typeof(object) });

			// The ToString of Format's result becomes the answer; a null from Format throws there
			// and comes back as an error text through the catch.
			object formatted = session._operationsFormat.Invoke(session._operations, new object[] { executed });

			result = formatted.ToString();
			return true;
		}
		catch (Exception exception)
		{
			result = GetExceptionMessage(exception);
		}

		return false;
	}

	internal static void DeleteScriptSession(long context, long session)
	{
		FreeHandle(session);
	}

	/// <summary>
	/// Forces a full garbage collection on request.
	/// </summary>
	internal static void CollectScriptMemory()
	{
		GC.Collect();
	}
	#endregion

	#region Errors and Type Names

	/// <summary>
	/// Fills the type maps before any member of Module1 runs, so GetTypeId, GetTypeById and
	/// TypeNameToRaw always find them.
	/// </summary>
	static Module1()
	{
		InitTypeMap();
	}

	// The errors that Error raises, each as the framework exception that fits it.
	internal const int qf = 1;
	/// <summary>
	/// qc has no case of its own in Error and therefore raises ArgumentException.
	/// </summary>
	internal const int qc = 2;
	internal const int MSG_ERR_EMPTY_NAME = 3;
	internal const int MSG_ERR_ALREADY_EXISTS = 4;
	internal const int MSG_ERR_VALUESET_READONLY = 5;

	/// <summary>
	/// Never returns: each listed code throws its exception, and every other value, qc included,
	/// throws ArgumentException, so callers such as CheckIndex need no code after the call.
	/// </summary>
	internal static void Error(int error)
	{
		switch (error)
		{
		case qf: throw new ArgumentOutOfRangeException();
		case MSG_ERR_EMPTY_NAME: throw new ArgumentNullException();
		case MSG_ERR_ALREADY_EXISTS: throw new InvalidOperationException();
		case MSG_ERR_VALUESET_READONLY: throw new NotSupportedException();
		}
		throw new ArgumentException();
	}

	/// <summary>
	/// Indexed by base type id, so entry 5 is the name of id 5. Ids 2 and 3 both read "text", 18
	/// and 19 both read "geom", and index 0 is null, so id 0 has no name.
	/// </summary>
	internal static readonly string[] TypeNames = { null, "binary", "text", "text", "float32", "float64", "int8", "uint8", "int16", "uint16", "int32", "uint32", "int64", "uint64", "boolean", "datetime", "uuid", "tile", "geom", "geom", "geomwkb" };

	/// <summary>
	/// Index 0 is null, so the valid index types are 1 and 2.
	/// </summary>
	internal static readonly string[] IndexTypeNames = { null, "btree", "rtree" };

	/// <summary>
	/// Valid raw values run from 1 to Length - 1. Zero, negatives, values past the end and null
	/// entries give null, or an ArgumentException when throwIfInvalid is set.
	/// </summary>
	internal static string GetName(string[] names, int raw, bool throwIfInvalid)
	{
		string name = raw > 0 && raw < names.Length ? names[raw] : null;
		if (name == null && throwIfInvalid) Error(qc);
		return name;
	}

	/// <summary>
	/// The first case-insensitive match from index 1 wins; in TypeNames, "text" would give 2, not
	/// 3.
	/// </summary>
	internal static int GetRaw(string[] names, string name, bool throwIfInvalid)
	{
		for (int i = 1; i < names.Length; ++i)
			if (EqualsIgnoreCase(names[i], name)) return i;
		if (throwIfInvalid) Error(qc);
		return -1;
	}

	/// <summary>
	/// A point id names its element type and appends its size. For 261 the size is 2 and the base
	/// is 261 &amp; ~768 = 5, giving "float64x2"; 516 gives "float32x3". Unregistered ids and
	/// negative ids, Table's -2 among them, give null.
	/// </summary>
	internal static string TypeRawToName(int type, bool throwIfInvalid)
	{
		int size = GetValueSize(type);
		string name = GetTypeById(type) == null ? null : GetName(TypeNames, type & ~768, false);
		if (name == null && throwIfInvalid) Error(qc);
		return name == null || size <= 1 ? name : name + "x" + size;
	}

	/// <summary>
	/// Inverts TypeRawToName by trying every id in the forward map, so ids held only in the reverse
	/// map never come back: "text" gives 3, "geom" gives 18 and "float64x2" gives 261.
	/// </summary>
	internal static int TypeNameToRaw(string name, bool throwIfInvalid)
	{
		foreach (int type in Types.TypeMap._types.Values)
			if (EqualsIgnoreCase(TypeRawToName(type, false), name)) return type;
		if (throwIfInvalid) Error(qc);
		return -1;
	}

	internal static string IndexTypeRawToName(int type, bool throwIfInvalid)
	{
		return GetName(IndexTypeNames, type, throwIfInvalid);
	}

	internal static int IndexTypeToRaw(string name, bool throwIfInvalid)
	{
		return GetRaw(IndexTypeNames, name, throwIfInvalid);
	}

	// Collation 0 compares binary; any other is the 16-bit culture id whose rules it follows.
	internal static string CollationTypeRawToName(int collation, bool throwIfInvalid)
	{
		// GetCultureInfo throws an ArgumentException subtype for an unknown or invalid culture id;
		// it is caught below.
		try
		{
			return collation == 0 ? "binary" : System.Globalization.CultureInfo.GetCultureInfo(collation).Name;
		}
		catch (ArgumentException)
		{
			if (throwIfInvalid) Error(qc);
		}
		return null;
	}

	internal static int CollationTypeNameToRaw(string name, bool throwIfInvalid)
	{
		try
		{
			// Only the low 16 bits of the LCID are kept, and "binary" in any case gives 0.
			return EqualsIgnoreCase(name, "binary") ? 0 : System.Globalization.CultureInfo.GetCultureInfo(name).LCID & 0xffff;
		}
		catch (ArgumentException)
		{
			if (throwIfInvalid) Error(qc);
		}
		return -1;
	}

	#endregion

	#region Native Memory

	/// <summary>
	/// The element count is size / sizeof(T), rounded down, and exactly that many whole elements
	/// are copied; for example, size 12 as short gives 6 elements. Null data or size &lt;= 0 gives
	/// null.
	/// </summary>
	internal static unsafe T[] ReadArray<T>(void* data, int size) where T : unmanaged
	{
		if (data == null || size <= 0) return null;

		T[] result = new T[size / sizeof(T)];
		fixed (T* p = result)
			Buffer.MemoryCopy(data, p, result.Length * sizeof(T), result.Length * sizeof(T));
		return result;
	}

	internal static unsafe object ReadArrayInt8(void* data, int size)
	{
		return ReadArray<sbyte>(data, size);
	}

	internal static unsafe object ReadArrayInt8Unsigned(void* data, int size)
	{
		return ReadArray<byte>(data, size);
	}

	internal static unsafe object ReadArrayInt16(void* data, int size)
	{
		return ReadArray<short>(data, size);
	}

	internal static unsafe object ReadArrayInt16Unsigned(void* data, int size)
	{
		return ReadArray<ushort>(data, size);
	}

	internal static unsafe object ReadArrayInt32(void* data, int size)
	{
		return ReadArray<int>(data, size);
	}

	internal static unsafe object ReadArrayInt32Unsigned(void* data, int size)
	{
		return ReadArray<uint>(data, size);
	}

	internal static unsafe object ReadArrayInt64(void* data, int size)
	{
		return ReadArray<long>(data, size);
	}

	internal static unsafe object ReadArrayInt64Unsigned(void* data, int size)
	{
		return ReadArray<ulong>(data, size);
	}

	internal static unsafe object ReadArrayFloat32(void* data, int size)
	{
		return ReadArray<float>(data, size);
	}

	internal static unsafe object ReadArrayFloat64(void* data, int size)
	{
		return ReadArray<double>(data, size);
	}

	/// <summary>
	/// Byte copy of the host's buffer; once this returns, the managed array no longer depends on
	/// the native memory.
	/// </summary>
	internal static unsafe byte[] ReadNativeBytes(void* data, int size)
	{
		return ReadArray<byte>(data, size);
	}

	/// <summary>
	/// Works only on arrays of primitive types, as Buffer requires, and keeps machine byte order; a
	/// ushort[8] gives 16 bytes.
	/// </summary>
	internal static byte[] ToBytes(Array values)
	{
		byte[] result = new byte[Buffer.ByteLength(values)];
		Buffer.BlockCopy(values, 0, result, 0, result.Length);
		return result;
	}

	/// <summary>
	/// A non-Type argument becomes null, and Type.GetTypeCode(null) is TypeCode.Empty, which
	/// GetColumnType maps to 0.
	/// </summary>
	internal static TypeCode GetColumnTypeCode(object type)
	{
		return Type.GetTypeCode(type as Type);
	}

	// A date crosses as the host's system time: year, month, day of week, day, hour, minute,
	// second and millisecond, each an unsigned 16-bit number (as WriteRecord writes it).
	internal static DateTime ReadDate(BinaryReader reader)
	{
		ushort[] t = new ushort[8];
		for (int i = 0; i < 8; ++i) t[i] = reader.ReadUInt16();
		// Part 2, the day of week, is read but not passed on. An impossible date, such as month
		// 13, makes the constructor throw ArgumentOutOfRangeException.
		return new DateTime(t[0], t[1], t[3], t[4], t[5], t[6], t[7]);
	}

	/// <summary>
	/// Produces the 16-byte layout that ReadDate reads, in machine byte order.
	/// </summary>
	internal static byte[] WriteDate(DateTime value)
	{
		ushort[] t = { (ushort)value.Year, (ushort)value.Month, (ushort)value.DayOfWeek, (ushort)value.Day, (ushort)value.Hour, (ushort)value.Minute, (ushort)value.Second, (ushort)value.Millisecond };
		return ToBytes(t);
	}

	// A parameter crosses as WriteRecord writes a field: a byte, 0 for null, then the value.
	internal static object ReadParameter(DbType type, BinaryReader reader)
	{
		if (reader.ReadByte() == 0) return DBNull.Value;

		switch (type)
		{
		// Binary values carry an int32 byte count ahead of the bytes.
		case DbType.Binary: return reader.ReadBytes(reader.ReadInt32());
		case DbType.Single: return reader.ReadSingle();
		case DbType.Double: return reader.ReadDouble();
		case DbType.SByte: return reader.ReadSByte();
		case DbType.Byte: return reader.ReadByte();
		case DbType.Int16: return reader.ReadInt16();
		case DbType.UInt16: return reader.ReadUInt16();
		case DbType.Int32: return reader.ReadInt32();
		case DbType.UInt32: return reader.ReadUInt32();
		case DbType.Int64: return reader.ReadInt64();
		case DbType.UInt64: return reader.ReadUInt64();
		case DbType.Boolean: return reader.ReadByte() != 0;
		case DbType.DateTime: return ReadDate(reader);
		case DbType.Guid: return new Guid(reader.ReadBytes(16));
		}
		// Strings, and every DbType without a case above (codes 115 and 116 among them, through
		// ToDbType), are read as WriteString lays them out.
		return ReadString(reader);
	}

	/// <summary>
	/// Runs a command on a session and consumes the command BSTR. Action queries run through
	/// ExecuteNonQuery and return no schema. Other commands open a reader kept in the session for
	/// NextAdoNetRecord, and their schema goes out in a COM task-memory buffer. The return is a
	/// BSTR error text, empty on success.
	/// </summary>
	internal static unsafe char* CreateAdoNetCommand(long context, long connection, char* commandRaw, void* parametersRaw, int parametersSize, void** schemaRaw, int* schemaSizeRaw)
	{
		if (schemaRaw == null || schemaSizeRaw == null) return ToBstr("Result buffer is invalid.");

		*(long*)schemaRaw = 0;
		*schemaSizeRaw = 0;

		string text = FromBstr(commandRaw);
		AdoNet.Session session = (AdoNet.Session)GetHandleTarget(connection);
		// Any earlier reader is closed first, so a session holds at most one reader.
		session.CloseReader();

		try
		{
			bool isActionQuery;
			System.Data.Common.DbCommand command = session._connection.CreateCommand();
			command.CommandText = PrepareCommand(text, &isActionQuery);

			if (parametersRaw != null && parametersSize > 0)
			{
				ArrayList names, vals;
				DbType[] types;
				// The parameter block is read straight from the caller's memory; Encoding.Unicode
				// makes ReadChars take two bytes per character, matching WriteString.
				ReadParameters(new BinaryReader(new UnmanagedMemoryStream((byte*)parametersRaw, parametersSize), Encoding.Unicode), out names, out types, out vals);
				for (int i = 0; i < types.Length; ++i)
				{
					IDbDataParameter parameter = command.CreateParameter();
					parameter.ParameterName = (string)names[i];
					parameter.DbType = types[i];
					parameter.Value = vals[i];
					command.Parameters.Add(parameter);
				}
			}

			// The command is stored before execution, so the session keeps it even when execution
			// fails.
			session._command = command;
			if (isActionQuery)
			{
				command.ExecuteNonQuery();
				return ToBstr("");
			}

			session._reader = command.ExecuteReader();

			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream, Encoding.Unicode);
			WriteSchema(session._reader.GetSchemaTable(), writer);
			writer.Close();

			byte[] output = stream.ToArray();
			// An empty stream, as from a null schema, leaves the outputs at null and 0.
			if (output.Length > 0)
			{
				void* data = Marshal.AllocCoTaskMem(output.Length).ToPointer();
				*(long*)schemaRaw = (long)data;
				*schemaSizeRaw = output.Length;
				Marshal.Copy(output, 0, new IntPtr(data), output.Length);
			}
		}
		catch (Exception exception)
		{
			session.CloseReader();
			return ToBstr(exception.Message);
		}

		return ToBstr("");
	}

	#endregion

	#region Values of Host Contexts

	/// <summary>
	/// Adds one named value per host index, in index order; the count and the names come from the
	/// callback.
	/// </summary>
	internal static void AddContextValues(ValueSet values, long context)
	{
		Wrappers.Callback callback = values.GetCallback();
		int count = callback.GetValueCount(context);
		for (int i = 0; i < count; ++i)
			values.AddValue(callback.GetValueName(context, i));
	}

	internal static Type GetContextValueType(Wrappers.Callback callback, long context, int index)
	{
		return GetTypeById(callback.GetValueType(context, index));
	}

	/// <summary>
	/// Converts the host's bytes by type id. Id 15 reads ReadDate's 16-byte layout, id 16 must have
	/// exactly 16 bytes for the Guid constructor, and id -2 reads an 8-byte table handle. No data
	/// or size &lt;= 0 gives null.
	/// </summary>
	internal static unsafe object GetContextValueData(Wrappers.Callback callback, long context, int index)
	{
		int type = callback.GetValueType(context, index);
		int size;
		void* data = callback.GetValueData(context, index, out size).ToPointer();
		if (data == null || size <= 0) return null;

		switch (type)
		{
		case 1: return ReadBinary(callback, data, size);
		case 2: return ReadStringAnsi(callback, data, size);
		case 3: return ReadStringUnicode(callback, data, size);
		case 4: return ReadFloat32(callback, data, size);
		case 5: return ReadFloat64(callback, data, size);
		case 6: return ReadInt8(callback, data, size);
		case 7: return ReadUInt8(callback, data, size);
		case 8: return ReadInt16(callback, data, size);
		case 9: return ReadUInt16(callback, data, size);
		case 10: return ReadInt32(callback, data, size);
		case 11: return ReadUInt32(callback, data, size);
		case 12: return ReadInt64(callback, data, size);
		case 13: return ReadUInt64(callback, data, size);
		case 14: return ReadBool(callback, data, size);
		case 15: return ReadDate(new BinaryReader(new MemoryStream(ReadNativeBytes(data, size))));
		case 16: return new Guid(ReadNativeBytes(data, size));
		case 17: return ReadTile(callback, data, size);
		case 18: case 19: return ReadGeom(callback, data, size);
		case 20: return ReadGeomWkb(callback, data, size);
		case -2: return size != 8 ? null : CreateTable(callback, *(long*)data);
		}

		// Point ids reach this point: the element type is the type of the base id, and the count
		// comes from the size bits. For example, 261 gives a double[2] filled from 16 bytes and
		// passed as (x, y) to Point<double>'s constructor. Unregistered ids give null.
		Type point = GetTypeById(type);
		if (point == null) return null;

		Array values = Array.CreateInstance(GetTypeById(type & ~768), GetValueSize(type));
		// The host buffer must hold at least all the component bytes, or BlockCopy throws
		// ArgumentException.
		Buffer.BlockCopy(ReadNativeBytes(data, size), 0, values, 0, Buffer.ByteLength(values));
		object[] args = new object[values.Length];
		values.CopyTo(args, 0);
		return Activator.CreateInstance(point, args);
	}

	/// <summary>
	/// Chooses the byte form from the value's CLR type, with type passed through to the host.
	/// Wrappers use their own data, and strings get a trailing NUL, encoded with Encoding.Default
	/// for type 2 and UTF-16 otherwise. Dates and Guids use their fixed layouts, tables their
	/// 8-byte handle, primitives their raw bytes and points their components. Null and any type not
	/// covered are stored as no data.
	/// </summary>
	internal static void SetContextValueData(Wrappers.Callback callback, int type, long context, int index, object data)
	{
		byte[] bytes = null;
		Type dataType = data == null ? null : data.GetType();

		if (data is Geom) { WriteGeom(callback, type, context, index, data); return; }
		if (data is GeomWkb) { WriteGeomWkb(callback, type, context, index, data); return; }
		if (data is Tile) { WriteTile(callback, type, context, index, data); return; }

		if (data is byte[]) bytes = (byte[])data;
		else if (data is string) bytes = (type == 2 ? Encoding.Default : Encoding.Unicode).GetBytes((string)data + "\0");
		else if (data is DateTime) bytes = WriteDate((DateTime)data);
		else if (data is Guid) bytes = ((Guid)data).ToByteArray();
		else if (data is Table) bytes = BitConverter.GetBytes(GetTableHandle((Table)data));
		else if (dataType != null && dataType.IsPrimitive)
		{
			Array one = Array.CreateInstance(dataType, 1);
			one.SetValue(data, 0);
			bytes = ToBytes(one);
		}
		else if (dataType != null && GetValueSize(GetTypeId(dataType)) > 1)
		{
			// Components are read from properties X, Y, Z and W in that order, as many as the size
			// bits give; Point3<double>(1, 2, 3) becomes 24 bytes.
			Array parts = Array.CreateInstance(dataType.GetGenericArguments()[0], GetValueSize(GetTypeId(dataType)));
			for (int i = 0; i < parts.Length; ++i)
				parts.SetValue(dataType.GetProperty("XYZW".Substring(i, 1)).GetValue(data), i);
			bytes = ToBytes(parts);
		}

		SetContextValueBytes(callback, type, context, index, bytes);
	}

	/// <summary>
	/// A null or empty array pins to a null pointer and is passed with length 0.
	/// </summary>
	internal static unsafe void SetContextValueBytes(Wrappers.Callback callback, int type, long context, int index, byte[] data)
	{
		fixed (byte* p = data)
			callback.SetValueData(context, index, type, new IntPtr(p), data == null ? 0 : data.Length);
	}

	/// <summary>
	/// C# evaluates arguments left to right, so the first little-endian double read is X and the
	/// second is Y.
	/// </summary>
	internal static Point<double> ReadPoint(BinaryReader reader)
	{
		return new Point<double>(reader.ReadDouble(), reader.ReadDouble());
	}

	internal static Point3<double> ReadPoint3(BinaryReader reader)
	{
		return new Point3<double>(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
	}

	/// <summary>
	/// shifts[index] is the byte offset of the curve's record inside glues; a negative offset means
	/// no curve. Each record starts with a kind byte. Kinds 1 and 2 build a circle from one 2D or
	/// 3D point, 3 and 4 an ellipse from two points and two doubles, and 5 and 6 a spline from
	/// order, point count, points and two counted double lists. An unknown kind gives null.
	/// </summary>
	internal static Curve ReadCurve(Wrappers.Callback callback, byte[] glues, int[] shifts, int index)
	{
		int shift = shifts[index];
		if (shift < 0) return null;

		BinaryReader reader = new BinaryReader(new MemoryStream(glues, shift, glues.Length - shift));
		switch (reader.ReadByte())
		{
		case 1: return new CurveCircle(ReadPoint(reader));
		case 2: return new CurveCircle3(ReadPoint3(reader));
		case 3: return new CurveEllipse(ReadPoint(reader), ReadPoint(reader), reader.ReadDouble(), reader.ReadDouble());
		case 4: return new CurveEllipse3(ReadPoint3(reader), ReadPoint3(reader), reader.ReadDouble(), reader.ReadDouble());
		case 5:
		{
			int order = reader.ReadInt32();
			Point<double>[] coords = new Point<double>[reader.ReadInt32()];
			for (int i = 0; i < coords.Length; ++i) coords[i] = ReadPoint(reader);
			// The two count-prefixed double lists are read in argument order, left to right.
			return new CurveSpline(order, coords, GeomDesc.ReadDoubles(reader, reader.ReadInt32()), GeomDesc.ReadDoubles(reader, reader.ReadInt32()));
		}
		case 6:
		{
			int order = reader.ReadInt32();
			Point3<double>[] coords = new Point3<double>[reader.ReadInt32()];
			for (int i = 0; i < coords.Length; ++i) coords[i] = ReadPoint3(reader);
			return new CurveSpline3(order, coords, GeomDesc.ReadDoubles(reader, reader.ReadInt32()), GeomDesc.ReadDoubles(reader, reader.ReadInt32()));
		}
		}
		return null;
	}

	#endregion

	#region Script Engines

	/// <summary>
	/// Without a callback there is no alias, and callers then keep the original name.
	/// </summary>
	internal static string ResolveAlias(Wrappers.Callback callback, string name)
	{
		return callback == null ? null : callback.ResolveAlias(name);
	}

	/// <summary>
	/// compiled reports only whether compilation produced an assembly; a failure while running
	/// still returns its message, with compiled true.
	/// </summary>
	internal static unsafe string RunCompiledScriptCode(string lang, string code, string comment, bool* compiled, Wrappers.Callback callback)
	{
		try
		{
			Assembly assembly;
			string error = CompileScript(lang, code, comment, callback, out assembly);
			if (compiled != null) *compiled = assembly != null;
			return assembly == null ? error : RunScriptEntry(assembly, callback);
		}
		catch (Exception exception)
		{
			return GetExceptionMessage(exception);
		}
	}

	internal static string CreateCompiledScriptExpression(string lang, string code, string comment, string entry, long ins, long outs, Wrappers.Callback callback, ref Scripting.Expression expression)
	{
		try
		{
			Assembly assembly;
			string error = CompileScript(lang, code, comment, callback, out assembly);
			return assembly == null ? error : CreateAssemblyExpression(assembly, entry, ins, outs, callback, ref expression);
		}
		catch (Exception exception)
		{
			return GetExceptionMessage(exception);
		}
	}

	/// <summary>
	/// Picks an instance method by the runtime types of the arguments; a null argument is typed as
	/// object and so matches only an object parameter. When no method matches, FindMethod gives
	/// null and the call throws NullReferenceException, which callers turn into an error text.
	/// </summary>
	internal static object CallMethod(object target, string name, params object[] args)
	{
		Type[] types = Array.ConvertAll(args, arg => arg == null ? typeof(object) : arg.GetType());
		return FindMethod(target.GetType(), name, types).Invoke(target, args);
	}

	// The runtime of a language is made once for each context, with the assemblies that the code's
	// reference comments name; the engine of the language comes from it.
	internal static unsafe object GetScriptEngine(Scripting.Context context, string lang, string code, string comment, Wrappers.Callback callback, delegate*<string, object> runtimeFactory)
	{
		object runtime = null;
		// The cache key is the lower-cased language. Without a context, a runtime is created on
		// every call and is not kept.
		if (context == null || !context.Data.TryGetValue(lang.ToLowerInvariant(), out runtime))
		{
			runtime = runtimeFactory(ResolveAssemblyName(callback, GetRuntimeAssemblyName(lang)));
			if (runtime != null && context != null) context.Data[lang.ToLowerInvariant()] = runtime;
		}
		if (runtime == null) return null;

		// Referenced assemblies are loaded into the runtime on every call, whether the runtime was
		// cached or not.
		foreach (string file in GetScriptReferences(code, comment, callback))
			CallMethod(runtime, "LoadAssembly", LoadAssembly(file));

		// The engine name is the language without its first four characters: "ironpython" gives
		// "python" and "ironruby" gives "ruby".
		return CallMethod(runtime, "GetEngine", lang.Substring(4).ToLowerInvariant());
	}

	/// <summary>
	/// Each scope starts with the Callaren variable bound to a new Context for this callback.
	/// </summary>
	internal static object CreateScriptScope(object engine, Wrappers.Callback callback)
	{
		object scope = CallMethod(engine, "CreateScope");
		CallMethod(scope, "SetVariable", "Callaren", CreateCallarenContext(callback));
		return scope;
	}

	/// <summary>
	/// Runs code in a new scope each time, so nothing from an earlier run is visible, and *compiled
	/// turns true only once Compile has returned. Reflection wraps the script's own exceptions in
	/// TargetInvocationException, so those are reported from the inner exception.
	/// </summary>
	internal static unsafe string RunDynamicScriptCode(Scripting.Context context, string lang, string code, string comment, bool* compiled, Wrappers.Callback callback, delegate*<string, object> runtimeFactory)
	{
		try
		{
			object engine = GetScriptEngine(context, lang, code, comment, callback, runtimeFactory);
			if (engine == null) return "Can't create script engine.";

			object scope = CreateScriptScope(engine, callback);
			object source = CallMethod(engine, "CreateScriptSourceFromString", code);
			object compiledCode = CallMethod(source, "Compile");
			if (compiled != null) *compiled = true;
			CallMethod(compiledCode, "Execute", scope);
		}
		catch (TargetInvocationException exception)
		{
			return GetExceptionMessage(exception.InnerException);
		}
		catch (Exception exception)
		{
			return GetExceptionMessage(exception);
		}
		return "";
	}

	/// <summary>
	/// Executes the whole code once so that its definitions exist in the scope, then binds entry in
	/// that scope.
	/// </summary>
	internal static unsafe string CreateDynamicScriptExpression(Scripting.Context context, string lang, string code, string comment, string entry, long ins, long outs, Wrappers.Callback callback, ref Scripting.Expression expression, delegate*<string, object> runtimeFactory)
	{
		try
		{
			object engine = GetScriptEngine(context, lang, code, comment, callback, runtimeFactory);
			if (engine == null) return "Can't create script engine.";

			object scope = CreateScriptScope(engine, callback);
			object source = CallMethod(engine, "CreateScriptSourceFromString", code);
			CallMethod(CallMethod(source, "Compile"), "Execute", scope);
			return CreateDynamicExpression(scope, engine.GetType().GetProperty("Operations").GetValue(engine), entry, ins, outs, callback, ref expression);
		}
		catch (TargetInvocationException exception)
		{
			return GetExceptionMessage(exception.InnerException);
		}
		catch (Exception exception)
		{
			return GetExceptionMessage(exception);
		}
	}

	/// <summary>
	/// Builds a session without running any code. It holds an error listener if one could be
	/// compiled, that listener's Builder for reading messages, and a scope kept for every later
	/// evaluation.
	/// </summary>
	internal static unsafe string CreateDynamicScriptSession(Scripting.Context context, string lang, Wrappers.Callback callback, ref Scripting.Session session, delegate*<string, object> runtimeFactory)
	{
		try
		{
			object engine = GetScriptEngine(context, lang, null, null, callback, runtimeFactory);
			if (engine == null) return "Can't create script engine.";

			Type listenerType = CreateErrorListenerType(engine.GetType().Assembly);
			object listener = listenerType == null ? null : Activator.CreateInstance(listenerType);
			StringBuilder builder = listener == null ? null : (StringBuilder)listenerType.GetField("Builder").GetValue(listener);

			session = new Scripting.Session(engine, engine.GetType().GetProperty("Operations").GetValue(engine), CreateScriptScope(engine, callback), listener, listenerType, builder);
			session._callback = callback;
		}
		catch (TargetInvocationException exception)
		{
			return GetExceptionMessage(exception.InnerException);
		}
		catch (Exception exception)
		{
			return GetExceptionMessage(exception);
		}
		return "";
	}

	#endregion
}

namespace AdoNet
{
	/// <summary>
	/// State behind an ADO.NET connection handle: the open connection, the last command and the
	/// active reader, if any.
	/// </summary>
	internal class Session
	{
		public System.Data.Common.DbConnection _connection;

		public System.Data.Common.DbCommand _command;

		public System.Data.Common.DbDataReader _reader;

		/// <summary>
		/// Safe to call repeatedly: once _reader is null, a second call does nothing more.
		/// </summary>
		public void CloseReader()
		{
			if (_reader != null) _reader.Close();
			_reader = null;
		}

		/// <summary>
		/// Closes in dependency order: the reader first, then the command reference, then the
		/// connection.
		/// </summary>
		public void Close()
		{
			CloseReader();
			_command = null;
			_connection.Close();
		}
	}
}

namespace Types
{
	/// <summary>
	/// Filled once by Module1's static constructor: _types maps a CLR type to its id, and _typesRev
	/// maps an id to its type, including the extra ids 2 and 19.
	/// </summary>
	internal static class TypeMap
	{
		internal static Dictionary<Type, int> _types;

		internal static Dictionary<int, Type> _typesRev;
	}
}
