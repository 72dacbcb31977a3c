using Host;
using Xunit;

public unsafe class ServiceTests
{
	[Fact]
	public void FindRegexFromStart()
	{
		int position = 0, length = 0;
		Native.Call("FindRegex", 0L, Native.Bstr("one Two two"), Native.Bstr("two"), 1, true, false, Native.Ptr(&position), Native.Ptr(&length));
		Assert.Equal((4, 3), (position, length));
		Native.Call("FindRegex", 0L, Native.Bstr("one Two two"), Native.Bstr("two"), 1, false, false, Native.Ptr(&position), Native.Ptr(&length));
		Assert.Equal((8, 3), (position, length));
	}
}
