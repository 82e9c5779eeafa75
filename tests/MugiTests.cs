/*
 * Checks the Mugi generator with xUnit: its keystream against the two vectors of the MUGI
 * specification, that the stream continues across calls of uneven length, that GetNonZeroBytes
 * gives the stream with zero bytes removed, and how null and short arguments are handled. Each
 * test builds fresh generators from the same key and IV and compares their outputs, so the tests
 * rely on a given key and IV always yielding the same bytes.
 */
namespace Security.Tests
{

#region Using Directives

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Xunit;

#endregion

/// <summary>
/// Tests of <see cref="System.Security.Cryptography.Mugi"/>.
/// </summary>

public class MugiTests
{

#region Private Static Members

private static readonly byte[] Key = Convert.FromHexString( "000102030405060708090A0B0C0D0E0F" );
private static readonly byte[] IV  = Convert.FromHexString( "F0E0D0C0B0A090807060504030201000" );

private static byte[] Draw( RandomNumberGenerator rng, int length )
{
	var data = new byte[ length ];

	rng.GetBytes( data );

	return data;
}

/// <summary>
/// NoInlining keeps the generator local to this frame, so once it returns nothing in the calling
/// test still refers to it and the forced collection can reclaim it.
/// </summary>
[ MethodImpl( MethodImplOptions.NoInlining ) ]
private static byte[] DrawFromDroppedGenerator()
{
	return Draw( new Mugi( Key, IV ), 64 );
}

#endregion

#region Keystream

/// <summary>
/// The test vectors of the MUGI specification.
/// </summary>

[ Theory ]
[ InlineData( "00000000000000000000000000000000", "00000000000000000000000000000000",
	"C76E14E70836E6B6CB0E9C5A0BF03E1E0ACF9AF49EBE6D67D5726E374B1397AC" +
	"DAC3838528C1E5928A132730EF2BB752BD6229599F6D9AC27C04760502F1E182" ) ]
[ InlineData( "000102030405060708090A0B0C0D0E0F", "F0E0D0C0B0A090807060504030201000",
	"BC62430614B79B7171A66681C35542DE7ABA5B4FB80E82D70B96982890B6E143" +
	"4930B5D033157F46B96ED8499A282645DBEB1EF16D329B1534A9192C4DDCF34E" ) ]
public void GetBytesGivesSpecificationVectors( string key, string iv, string expected )
{
	var rng = new Mugi( Convert.FromHexString( key ), Convert.FromHexString( iv ) );

	Assert.Equal( expected, Convert.ToHexString( Draw( rng, 64 ) ) );
}

[ Fact ]
public void GetBytesContinuesStreamAcrossCalls()
{
	var rng = new Mugi( Key, IV );

	// Draws of 0, 100 and 28 bytes total 128 and must equal one 128-byte draw; 100 is not a
	// multiple of the 8 bytes MUGI outputs per round, so the next call has to resume partway
	// through a word.
	var parts = Draw( rng, 0 ).Concat( Draw( rng, 100 ) ).Concat( Draw( rng, 28 ) );

	Assert.Equal( Draw( new Mugi( Key, IV ), 128 ), parts.ToArray() );
}

[ Fact ]
public void GetNonZeroBytesDropsZeroBytesOfStream()
{
	// The expected output is the first 1000 keystream bytes with zeros dropped, and nonZero is
	// sized to that count so GetNonZeroBytes must reproduce exactly that prefix.
	var stream  = Draw( new Mugi( Key, IV ), 1000 ).Where( b => b != 0 ).ToArray();
	var nonZero = new byte[ stream.Length ];

	new Mugi( Key, IV ).GetNonZeroBytes( nonZero );

	// Ensures at least one zero byte was dropped; otherwise the comparison would not exercise the
	// skipping.
	Assert.True( stream.Length < 1000 );
	Assert.Equal( stream, nonZero );
}

[ Fact ]
public void TableFreedWithGeneratorsIsMadeAnew()
{
	var first = DrawFromDroppedGenerator();

	// Collecting and waiting for finalizers lets the dropped generator be released before a new
	// one is built, whose output must still match.
	GC.Collect();
	GC.WaitForPendingFinalizers();

	Assert.Equal( first, Draw( new Mugi( Key, IV ), 64 ) );
}

#endregion

#region Argument Checks

[ Fact ]
public void RejectsNullAndShortKeysAndIVs()
{
	Assert.Equal( "key", Assert.Throws<ArgumentNullException>( () => new Mugi( null, IV ) ).ParamName );
	Assert.Equal( "iv",  Assert.Throws<ArgumentNullException>( () => new Mugi( Key, null ) ).ParamName );
	// 15 bytes is one short of the 16 that each argument needs.
	Assert.Throws<CryptographicException>( () => new Mugi( new byte[ 15 ], IV ) );
	Assert.Throws<CryptographicException>( () => new Mugi( Key, new byte[ 15 ] ) );
}

[ Fact ]
public void ReadsOnlyFirstSixteenKeyBytes()
{
	// A 17-byte key must give the same stream as its first 16 bytes, so the extra byte is ignored
	// rather than rejected.
	var longKey = Key.Concat( new byte[] { 0xFF } ).ToArray();

	Assert.Equal( Draw( new Mugi( Key, IV ), 64 ), Draw( new Mugi( longKey, IV ), 64 ) );
}

[ Fact ]
public void RejectsNullData()
{
	var rng = new Mugi( Key, IV );

	Assert.Equal( "data", Assert.Throws<ArgumentNullException>( () => rng.GetBytes( null ) ).ParamName );
	Assert.Equal( "data", Assert.Throws<ArgumentNullException>( () => rng.GetNonZeroBytes( null ) ).ParamName );
}

#endregion
}

}
