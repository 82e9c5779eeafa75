namespace Draviria.Software.Cryptography
{
using System;

internal partial struct Mugi
{
#region Private Nested Classes

#region MemoryBlock

private sealed partial class SafeSboxMdsTableMemoryBlock
{
#region Public Constructors

/// <summary>
/// Allocates the 256-entry table read by F64 and F32 and fills it: entry x holds
/// S(x) &lt;&lt; 24 | 3·S(x) &lt;&lt; 16 | 2·S(x) &lt;&lt; 8 | S(x), where S is the AES S-box and the
/// products are taken in GF(2^8) as in MixColumns. F32 expects each entry rotated left by 8.
/// </summary>
///
///<exception cref="OutOfMemoryException">
/// The table could not be allocated.
///</exception>

public unsafe SafeSboxMdsTableMemoryBlock() : base( true )
{
	SetHandle( CoTaskMemAlloc( 256 * 4 ) );

	if (IsInvalid)
	{
		throw new OutOfMemoryException();
	}

	uint * pt = Address;

	// p runs through every nonzero element as powers of 3, and q through their inverses, so the
	// affine transform of q gives S(p); S(0) has no inverse and is the affine constant alone.
	uint  p = 1;
	uint  q = 1;

	pt[ 0 ] = GetEntry( 0x63 );

	do
	{
		p ^= MultiplyByTwo( p );

		q ^= q << 1;
		q ^= q << 2;
		q ^= q << 4;
		q &= 0xFF;
		q ^= (q & 0x80) != 0 ? 0x09U : 0U;

		uint  s = q ^ 0x63;

		for (var i = 1; i < 5; ++i)
		{
			s ^= (q << i | q >> (8 - i)) & 0xFF;
		}

		pt[ p ] = GetEntry( s );
	}
	while (p != 1);
}

#endregion

#region Private Static Methods

/// <summary>
/// Multiplies the byte x by 2 in GF(2^8) modulo x^8 + x^4 + x^3 + x + 1.
/// </summary>
private static uint MultiplyByTwo( uint x )
{
	return (x << 1 ^ ((x & 0x80) != 0 ? 0x1BU : 0U)) & 0xFF;
}

/// <summary>
/// Returns the table entry for the S-box output s, rotated left by 8 on the 32-bit path.
/// </summary>
private static uint GetEntry( uint s )
{
	uint  s2 = MultiplyByTwo( s );
	uint  entry = s << 24 | (s2 ^ s) << 16 | s2 << 8 | s;

	return IntPtr.Size == 4 ? entry << 8 | entry >> 24 : entry;
}

#endregion
}

#endregion

#endregion
}
}
