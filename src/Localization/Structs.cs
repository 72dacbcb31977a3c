/*
 * Reserves opaque native blocks, each sized by StructLayout Size and naming only its first 8 bytes
 * with a private long, so values are moved whole rather than read by field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Localization
{
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	internal struct LanguageSupport
	{
		private long _data;
	}
}

namespace Conversion
{
	/// <summary>
	/// Only this struct reserves more than its field: 16 bytes, 8 unnamed.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	[NativeCppClass]
	internal struct TypeExtConverter
	{
		private long _data;
	}
}

namespace Interop
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct ComGuard
	{
		private long _data;
	}
}

namespace Threading
{
	[StructLayout(LayoutKind.Sequential, Size = 8)]
	[NativeCppClass]
	internal struct Lock
	{
		private long _data;
	}
}

/// <summary>
/// The native COM interface, only ever used through a pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass]
internal struct IUnknown
{
	private long _data;
}
