namespace System.Security.Cryptography
{

#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using Draviria.Software.Cryptography;

#endregion

/// <summary>
/// 高速乱数生成器勝利号 (48 / 288) の参照実装です。
/// </summary>

[ SuppressMessage( "Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Uses Dispose pattern." ) ]
public sealed class Mugi : RandomNumberGenerator
{

#region Private Data Members

private Draviria.Software.Cryptography.Mugi _Mugi;
private byte[] _Cache;
private int    _CacheIndex;

#endregion

#region Public Constructors

/// <summary>
/// 指定した 128 ビットの鍵と 128 ビットの鍵 IV を使用して、
/// <see cref="Mugi"/> クラスの新しいインスタンスを初期化します。
/// </summary>
///<param name="key">
/// 128 ビット (16 バイト) の鍵。
/// </param>
///<param name="iv">
/// 128 ビット (16 バイト) の鍵 IV。
/// </param>
///
///<exception cref="ArgumentNullException">
/// 引数 <paramref name="key"/> または <paramref name="iv"/> に
/// null 参照が指定されています。
///</exception>
///
///<exception cref="CryptographicException">
/// 引数 <paramref name="key"/> または <paramref name="iv"/> のサイズが
/// それぞれ 128 ビットより小さいです。
///</exception>

public Mugi( byte[] key, byte[] iv )
{
	_Mugi = new Draviria.Software.Cryptography.Mugi( key, iv );
}

#endregion

#region RandomNumberGenerator Members

/// <summary>
/// 新規作成した乱数を使って配列の要素を字詰めします。
/// </summary>
/// <param name="data">乱数を格納する配列。</param>
///
///<exception cref="ArgumentNullException">
/// <paramref name="data"/> が null 参照です。
///</exception>

public override void GetBytes(byte[] data)
{
	if (data == null)
	{
		throw new ArgumentNullException(
			"data",
			EnvironmentExtension.GetResourceString( "ArgumentNull_Array" )
			);
	}

	// The cached block and read position are copied into locals and written back in finally, so
	// bytes already handed out are never reused even when filling the array fails partway.
	byte[] cache  = _Cache;
	int    index  = _CacheIndex;

	try
	{
		int remaining;
		int offset    = 0;

		// An empty array leaves the loop at once and draws no new round.
		while ((remaining = data.Length - offset) != 0)
		{
			if (cache == null ||
				index >= cache.Length)
			{
				// When the cache is exhausted, one call yields 8 rounds of 8 bytes, a 64-byte
				// block.
				cache = _Mugi.NextRound( 8 );
				index = 0;
			}

			// Copies at most what the array still needs or what the block still holds; for
			// example, 100 bytes take 64 from one block and 36 from the next, leaving 28 cached
			// for the next call.
			int count = Math.Min(
				remaining,
				cache.Length - index
				);

			// A do-while is valid here because count is at least 1: remaining is nonzero and the
			// refill above leaves index below the block length.
			do
			{
				data[offset++] = cache[index++];
			}
			while (--count != 0);
		}
	}
	finally
	{
		_Cache      = cache;
		_CacheIndex = index;
	}
}

/// <summary>
/// 新規作成した null 値以外の乱数を使って配列を字詰めします。
/// </summary>
///<param name="data">
/// null 値以外の乱数を格納する配列。
///</param>
///
///<exception cref="ArgumentNullException">
/// <paramref name="data"/> が null 参照です。
///</exception>

public override void GetNonZeroBytes(byte[] data)
{
	if (data == null)
	{
		throw new ArgumentNullException(
			"data",
			EnvironmentExtension.GetResourceString( "ArgumentNull_Array" )
			);
	}

	byte[] cache  = _Cache;
	int    index  = _CacheIndex;

	try
	{
		int remaining;
		int offset    = 0;

		// The loop ends only once every slot is filled, so each zero byte costs one extra
		// keystream byte and may pull in another block.
		while ((remaining = data.Length - offset) != 0)
		{
			if (cache == null ||
				index >= cache.Length)
			{
				cache = _Mugi.NextRound( 8 );
				index = 0;
			}

			int count = Math.Min(
				remaining,
				cache.Length - index
				);

			do
			{
				byte value;

				// Zero bytes are consumed and dropped; offset advances only on a nonzero byte.
				if ((value = cache[index++]) != 0)
				{
					data[offset++] = value;
				}
			}
			while (--count != 0);
		}
	}
	finally
	{
		_Cache      = cache;
		_CacheIndex = index;
	}
}

#endregion
}

}
