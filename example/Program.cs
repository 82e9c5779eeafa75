namespace Security.Example
{

#region Using Directives

using System;
using System.Security.Cryptography;

#endregion

/// <summary>
/// Prints 64 keystream bytes and 64 nonzero bytes of <see cref="Mugi"/> for a key and IV given in hex.
/// </summary>

internal static class Program
{

#region Entry Point

private static int Main( string[] args )
{
	if (args.Length != 2)
	{
		Console.Error.WriteLine( "usage: Example KEY IV (each 16 bytes in hex)" );

		return 1;
	}

	try
	{
		RandomNumberGenerator rng = new Mugi( Convert.FromHexString( args[ 0 ] ), Convert.FromHexString( args[ 1 ] ) );

		var data = new byte[ 64 ];

		rng.GetBytes( data );
		Console.WriteLine( Convert.ToHexString( data ) );

		rng.GetNonZeroBytes( data );
		Console.WriteLine( Convert.ToHexString( data ) );

		return 0;
	}
	catch (Exception e) when (e is CryptographicException || e is FormatException)
	{
		Console.Error.WriteLine( "{0}: {1}", e.GetType(), e.Message );

		return 1;
	}
}

#endregion
}

}
