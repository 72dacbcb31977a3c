/*
 * Declares opaque value types that reserve fixed blocks of memory matching native structures, so
 * managed code can hold, copy and pass them without knowing their fields. Each fixes its byte
 * count with StructLayout Size and declares one private field covering only its first bytes;
 * nested types are declarations, not fields, and add nothing to the size of the type that encloses
 * them.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Size 56 reserves the whole native block while the int names only its first 4 bytes; any copy of
/// the struct moves all 56, so Size must stay equal to the native type's size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
[UnsafeValueType]
[NativeCppClass]
internal struct tagTEXTMETRICA
{
	private int _data;
}

[StructLayout(LayoutKind.Sequential, Size = 96)]
[UnsafeValueType]
[NativeCppClass]
internal struct tagTYPEATTR
{
	/// <summary>
	/// A long here names 8 of the 96 reserved bytes; the other 88 are reachable only through the
	/// value's address.
	/// </summary>
	private long _data;
}

[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass]
internal struct tagVARDESC
{
	/// <summary>
	/// Explicit layout with FieldOffset(0) overlays fields at the start, as a native union does;
	/// with one long, the 8-byte Size is exactly what that field covers.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 8)]
	[NativeCppClass]
	internal struct Union
	{
		[FieldOffset(0)]
		private long _data;
	}

	private long _data;
}

/// <summary>
/// 24 bytes matches a VARIANT on 64-bit Windows; the eight nested 24-byte unions are never fields
/// here, so a tagVARIANT value still holds exactly 24 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
internal struct tagVARIANT
{
	private long _data;

	[NativeCppClass]
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	internal struct UnionA
	{
		[NativeCppClass]
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		internal struct Body
		{
			/// <summary>
			/// Body's long names 8 of its 24 bytes; Value and Record, at 16 each, are nested
			/// declarations rather than parts of Body's layout.
			/// </summary>
			[NativeCppClass]
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			internal struct Value
			{
				[NativeCppClass]
				[StructLayout(LayoutKind.Sequential, Size = 16)]
				internal struct Record
				{
					private long _data;
				}

				[FieldOffset(0)]
				private long _data;
			}

			private long _data;
		}

		[FieldOffset(0)]
		private long _data;
	}

	/// <summary>
	/// UnionB repeats UnionA's shape exactly: 24, 24, 16 and 16 bytes at each level, one long at
	/// offset 0; attribute order differs but does not affect layout.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	internal struct UnionB
	{
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		[NativeCppClass]
		internal struct Body
		{
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			[NativeCppClass]
			internal struct Value
			{
				[StructLayout(LayoutKind.Sequential, Size = 16)]
				[NativeCppClass]
				internal struct Record
				{
					private long _data;
				}

				[FieldOffset(0)]
				private long _data;
			}

			private long _data;
		}

		[FieldOffset(0)]
		private long _data;
	}

	[UnsafeValueType]
	[NativeCppClass]
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	internal struct UnionC
	{
		[NativeCppClass]
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		internal struct Body
		{
			[NativeCppClass]
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			internal struct Value
			{
				[StructLayout(LayoutKind.Sequential, Size = 16)]
				[NativeCppClass]
				internal struct Record
				{
					private long _data;
				}

				[FieldOffset(0)]
				private long _data;
			}

			private long _data;
		}

		[FieldOffset(0)]
		private long _data;
	}

	[UnsafeValueType]
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[NativeCppClass]
	internal struct UnionD
	{
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		[NativeCppClass]
		internal struct Body
		{
			[NativeCppClass]
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			internal struct Value
			{
				[NativeCppClass]
				[StructLayout(LayoutKind.Sequential, Size = 16)]
				internal struct Record
				{
					private long _data;
				}

				[FieldOffset(0)]
				private long _data;
			}

			private long _data;
		}

		[FieldOffset(0)]
		private long _data;
	}

	[NativeCppClass]
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	internal struct UnionE
	{
		[NativeCppClass]
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		internal struct Body
		{
			[NativeCppClass]
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			internal struct Value
			{
				[StructLayout(LayoutKind.Sequential, Size = 16)]
				[NativeCppClass]
				internal struct Record
				{
					private long _data;
				}

				[FieldOffset(0)]
				private long _data;
			}

			private long _data;
		}

		[FieldOffset(0)]
		private long _data;
	}

	[NativeCppClass]
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	internal struct UnionF
	{
		[NativeCppClass]
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		internal struct Body
		{
			[NativeCppClass]
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			internal struct Value
			{
				[NativeCppClass]
				[StructLayout(LayoutKind.Sequential, Size = 16)]
				internal struct Record
				{
					private long _data;
				}

				[FieldOffset(0)]
				private long _data;
			}

			private long _data;
		}

		[FieldOffset(0)]
		private long _data;
	}

	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	[NativeCppClass]
	internal struct UnionG
	{
		[NativeCppClass]
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		internal struct Body
		{
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			[NativeCppClass]
			internal struct Value
			{
				[StructLayout(LayoutKind.Sequential, Size = 16)]
				[NativeCppClass]
				internal struct Record
				{
					private long _data;
				}

				[FieldOffset(0)]
				private long _data;
			}

			private long _data;
		}

		[FieldOffset(0)]
		private long _data;
	}

	/// <summary>
	/// The last of the eight, again 24 bytes with one long at offset 0.
	/// </summary>
	[NativeCppClass]
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	[UnsafeValueType]
	internal struct UnionH
	{
		[NativeCppClass]
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		internal struct Body
		{
			[NativeCppClass]
			[StructLayout(LayoutKind.Explicit, Size = 16)]
			internal struct Value
			{
				[NativeCppClass]
				[StructLayout(LayoutKind.Sequential, Size = 16)]
				internal struct Record
				{
					private long _data;
				}

				[FieldOffset(0)]
				private long _data;
			}

			private long _data;
		}

		/// <summary>
		/// FieldOffset is required on each field of an explicit-layout struct; leaving it off is a
		/// compile error.
		/// </summary>
		[FieldOffset(0)]
		private long _data;
	}
}
