/*
 * Exercises host services through native calls and the Services and DataSources helpers, each
 * answering with a text summary that the tests compare. The services covered are regex search,
 * base64 bytes in host memory, XML walking, web requests, typed arrays, ADO.NET queries and
 * showing a user control. The class is unsafe so FindRegex can receive pointers to local ints for
 * its results.
 */
using Host;
using Xunit;

public unsafe class ServiceTests
{
	[Fact]
	public void FindRegexFromStart()
	{
		int position = 0, length = 0;
		// With the first flag false the search is case-sensitive, so "Two" at 4 is skipped and the
		// match from position 1 is "two" at 8, length 3.
		Native.Call("FindRegex", 0L, Native.Bstr("one Two two"), Native.Bstr("two"), 1, false, false, Native.Ptr(&position), Native.Ptr(&length));
		Assert.Equal((8, 3), (position, length));
	}

	[Fact]
	public void RegexMatchGroupsAndEmptyInput()
	{
		// Results print as position and length, with -1 0 for no match, and an empty pattern
		// matches empty at the start index. With the last flag true, "^b" does not match after the
		// newline; with it false, it matches at 2.
		Assert.Equal("4 3 groups: T w", Services.Regex("one Two two", "(t)(w)o", 1, true, false));
		Assert.Equal("-1 0", Services.Regex("", "x", 0, false, false));
		Assert.Equal("2 0", Services.Regex("abc", "", 2, false, false));
		Assert.Equal("-1 0", Services.Regex("a\nb", "^b", 0, false, true));
		Assert.Equal("2 1", Services.Regex("a\nb", "^b", 0, false, false));
	}

	[Fact]
	public void Base64BytesInHostMemory()
	{
		Assert.Equal("01-02-03-FF", Services.Base64("AQID/w=="));
	}

	[Fact]
	public void XmlWalk()
	{
		string path = System.IO.Path.GetTempFileName();
		System.IO.File.WriteAllText(path, "<a x=\"1\" y=\"2\"><b>text</b><c/><![CDATA[raw]]></a>");
		// Nodes print one per line with two spaces of indent per depth. Attributes follow their
		// element, a self-closing element prints as empty and CDATA prints as text. A true
		// argument treats the string as XML text instead of a path.
		Assert.Equal("element a x=1 y=2\n  element b\n    text text\n  end b\n  empty c\n  text raw\nend a\n", Services.Xml(path, false));
		Assert.Equal("empty c z=3\n", Services.Xml("<c z='3'/>", true));
	}

	[Fact]
	public void WebRequestHeadersCredentialsAndTimeout()
	{
		// Headers are passed as alternating name and value lines, and the answer lists the headers
		// the request sent, with User-Agent taken from its own argument.
		string headers = Services.Web("http://{echo}/", "", "Accept\ntext/plain\nAuthorization\nBearer t\nX-Custom\nv", "agent/1", 5000);
		Assert.Contains("Accept: text/plain\nAuthorization: Bearer t\n", headers);
		Assert.Contains("User-Agent: agent/1\nX-Custom: v", headers);
		// Credentials in the URL become a Basic Authorization header.
		Assert.Contains("Authorization: Basic dTpw", Services.Web("http://u:p@{echo}/", "", "", "", 5000));
		// A 500 ms timeout against the slow path answers "error: Timeout" instead of throwing.
		Assert.Equal("error: Timeout", Services.Web("http://{echo}/slow", "", "", "", 500));
		// Making requests must leave SSL 3 out of the process-wide protocol flags.
		Assert.Equal(0, (int)(System.Net.ServicePointManager.SecurityProtocol & System.Net.SecurityProtocolType.Ssl3));
	}

	[Fact]
	public void NativeArrayAndEmptyArray()
	{
		// Strings are parsed into an array of the named element type, Int8 giving SByte[], and an
		// empty list gives "(none)".
		Assert.Equal("SByte[] -1 2", Services.Array("Int8", new[] { "-1", "2" }));
		Assert.Equal("(none)", Services.Array("Int32", new string[0]));
	}

	[Fact]
	public void AdoNetQueriesWithParameters()
	{
		string db = System.IO.Path.GetTempFileName();
		var output = new System.IO.StringWriter();
		// Parameters follow "|" as name:type=value, and a name with no value is sent as null, so
		// row 2 has a null name. Commands starting "-- $action$" print nothing. A failing query
		// prints an error line and the run continues.
		DataSources.Run("Mono.Data.Sqlite", "Mono.Data.Sqlite.SqliteConnection", "Data Source=" + db, new[] {
			"CREATE TABLE t (id INTEGER, name TEXT, v REAL, d DATETIME, b BLOB)",
			"-- $action$\nINSERT INTO t VALUES (@id, @name, @v, @d, @b)|@id:int64=1;@name:text=one;@v:float64=1.5;@d:datetime=2024-05-06T07:08:09;@b:binary=AQID",
			"-- $action$\nINSERT INTO t (id, name) VALUES (2, @name)|@name:text",
			"SELECT * FROM t WHERE id >= @min ORDER BY id|@min:int32=1",
			"SELECT nope FROM t" }, output);
		Assert.Equal("connections: Mono.Data.Sqlite.SqliteConnection\nstate: 1\ncolumns: id, name, v, d, b (111 102 103 114 101)\n" +
			"1 | one | 1.5 | 2024-05-06T07:08:09 | AQID\n2 | null | null | null | null\nerror: SQLite error\nno such column: nope\n", output.ToString().Replace("\r", ""));
		output = new System.IO.StringWriter();
		// An unknown connection type ends the output with the connection error.
		DataSources.Run("Mono.Data.Sqlite", "No.Such.Type", "", new string[0], output);
		Assert.EndsWith("error: Can't create connection.\n", output.ToString().Replace("\r", ""));
	}

	[Fact]
	public void UserControlShownInAForm()
	{
		string host = typeof(Program).Assembly.Location;
		// The answer names the control and the size it was shown at, and Host.Engine gives
		// "(none)".
		Assert.Equal("Host.SampleControl shown 312x173", DataSources.Control(host, "Host.SampleControl", 200));
		Assert.Equal("(none)", DataSources.Control(host, "Host.Engine", 0));
	}
}
