/*
 * Produces a keyed pseudo-random byte stream from a 16-byte key and a 16-byte IV, using a
 * three-word state and a sixteen-word buffer. The constructor loads both inputs big-endian, runs
 * Rho alone to mix the state and fill the buffer, then runs Rho and Lambda together. Each
 * NextRound step writes one state word and then advances both. Rho reads a table of 32-bit words
 * that every instance shares through a weak static holder, and each instance keeps its own strong
 * reference to that table.
 */
namespace Draviria.Software.Cryptography
{
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// 高速乱数生成器勝利号 (48 / 288) の参照実装です。
/// </summary>
internal partial struct Mugi
{
#region Private Nested Classes

#region State

/// <summary>
/// Rho moves a1 into a0 and recomputes a1 and a2 on every step.
/// </summary>
private struct State
{
	public ulong  a0;
	public ulong  a1;
	public ulong  a2;
}

#endregion
#region Buffer

/// <summary>
/// Lambda moves each bN into bN+1, so b15 holds the oldest word and b0 the newest.
/// </summary>
private struct Buffer
{
	public ulong  b15; public ulong  b14; public ulong  b13; public ulong  b12;
	public ulong  b11; public ulong  b10; public ulong  b9;  public ulong  b8;
	public ulong  b7;  public ulong  b6;  public ulong  b5;  public ulong  b4;
	public ulong  b3;  public ulong  b2;  public ulong  b1;  public ulong  b0;
}

#endregion
#region MemoryBlock

private sealed partial class SafeSboxMdsTableMemoryBlock : SafeHandleZeroOrMinusOneIsInvalid
{
	[ ReliabilityContract( Consistency.WillNotCorruptState, Cer.Success ) ]
	[ DllImport( "Ole32.dll", ExactSpelling = true ) ]
	[ SuppressUnmanagedCodeSecurity ]
	private static extern IntPtr CoTaskMemAlloc( int cb );

	[ ReliabilityContract( Consistency.WillNotCorruptState, Cer.Success ) ]
	[ DllImport( "Ole32.dll", ExactSpelling = true ) ]
	[ SuppressUnmanagedCodeSecurity ]
	private static extern void CoTaskMemFree( IntPtr ptr );

	/// <summary>
	/// F32 and F64 index this pointer with single bytes, so they read entries 0 to 255.
	/// </summary>
	public unsafe uint* Address
	{
		get
		{
			// Stops the getter from handing out a pointer to memory that ReleaseHandle has already
			// freed.
			if (IsClosed)
			{
				throw new ObjectDisposedException( GetType().FullName );
			}

			return (uint*)(void*)handle;
		}
	}

	protected override bool ReleaseHandle()
	{
		CoTaskMemFree( handle );

		return true;
	}
}

#endregion

#endregion

#region Private Data Members

private State                       _State;
private Buffer                      _Buffer;
/// <summary>
/// Cached in the constructor so that each round skips the closed check in Address.
/// </summary>
private unsafe uint*                _SboxMdsTableAddress;
/// <summary>
/// Without this strong reference, the weak holder could let the block be collected and freed while
/// _SboxMdsTableAddress still points into it.
/// </summary>
private SafeSboxMdsTableMemoryBlock _SboxMdsTable;

#endregion

#region Private Static Properties

private static WeakObjectHolder<SafeSboxMdsTableMemoryBlock> _WeakSboxMdsTableHolder;

private static SafeSboxMdsTableMemoryBlock SboxMdsTable
{
	get
	{
		WeakObjectHolder<SafeSboxMdsTableMemoryBlock> weakHolder;

		// If a holder already exists, the install is skipped. Otherwise CompareExchange returns
		// null only for the thread whose holder it installed.
		if ((weakHolder = _WeakSboxMdsTableHolder) != null ||
			Interlocked.CompareExchange( ref _WeakSboxMdsTableHolder, weakHolder = new WeakObjectHolder<SafeSboxMdsTableMemoryBlock>(), null ) == null)
		{
			return weakHolder.Target;
		}

		SafeSboxMdsTableMemoryBlock block;

		if ((block = weakHolder.Target) != null)
		{
			// The losing thread's holder was never installed, so the table it made here is held by
			// no instance and is closed at once.
			block.Close();
		}

		// Reads from the holder that the winning thread installed.
		return _WeakSboxMdsTableHolder.Target;
	}
}

#endregion

#region Private Imperative Methods

#region GetUnit

/// <summary>
/// Reads eight bytes big-endian, so 01 02 03 04 05 06 07 08 gives 0x0102030405060708. On 32-bit
/// processes the two halves are built as uint values and then joined.
/// </summary>
private static unsafe ulong GetUnit( byte * p )
{
	if (IntPtr.Size == 4)
	{
		uint  a;
		uint  b;

		a = p[ 0 ];
		a <<= 8; a |= p[ 1 ];
		a <<= 8; a |= p[ 2 ];
		a <<= 8; a |= p[ 3 ];

		b = p[ 4 ];
		b <<= 8; b |= p[ 5 ];
		b <<= 8; b |= p[ 6 ];
		b <<= 8; b |= p[ 7 ];

		return ((ulong)a << 32) | b;
	}
	else
	{
		ulong  value = p[ 0 ];

		value <<= 8; value |= p[ 1 ];
		value <<= 8; value |= p[ 2 ];
		value <<= 8; value |= p[ 3 ];
		value <<= 8; value |= p[ 4 ];
		value <<= 8; value |= p[ 5 ];
		value <<= 8; value |= p[ 6 ];
		value <<= 8; value |= p[ 7 ];

		return value;
	}
}

#endregion
#region PutUnit

/// <summary>
/// Writes _State.a2 as eight big-endian bytes, the reverse of GetUnit.
/// </summary>
private unsafe void PutUnit( byte * p )
{
	if (IntPtr.Size == 4)
	{
		uint  value;

		value = (uint)_State.a2;
		p[ 7 ] = (byte)value; value >>= 8;
		p[ 6 ] = (byte)value; value >>= 8;
		p[ 5 ] = (byte)value; value >>= 8;
		p[ 4 ] = (byte)value;

		value = (uint)(_State.a2 >> 32);
		p[ 3 ] = (byte)value; value >>= 8;
		p[ 2 ] = (byte)value; value >>= 8;
		p[ 1 ] = (byte)value; value >>= 8;
		p[ 0 ] = (byte)value;
	}
	else
	{
		ulong  value = _State.a2;

		p[ 7 ] = (byte)value; value >>= 8;
		p[ 6 ] = (byte)value; value >>= 8;
		p[ 5 ] = (byte)value; value >>= 8;
		p[ 4 ] = (byte)value; value >>= 8;
		p[ 3 ] = (byte)value; value >>= 8;
		p[ 2 ] = (byte)value; value >>= 8;
		p[ 1 ] = (byte)value; value >>= 8;
		p[ 0 ] = (byte)value;
	}
}

#endregion

#endregion

#region Private Imperative Methods

#region F32

/// <summary>
/// Each byte of each 32-bit half indexes the table, and the four entries are combined with 8-bit
/// rotations. The two half results then trade their upper 16 bits.
/// </summary>
private static unsafe ulong F32( uint * pt, ulong o )
{
	uint  s0 = (uint)o;
	uint  s1 = (uint)(o >> 32);
	uint  t0;
	uint  t1;

	t0 = pt[ (byte)s0 ]; s0 >>= 8;
	t1 = t0 >> 16 | t0 << 16;
	t0 = pt[ (byte)s0 ]; s0 >>= 8;
	t1 ^= t0 >>  8;
	t1 ^= t0 << 24;
	t0 = pt[ (byte)s0 ]; s0 >>= 8;
	t1 ^= t0;
	// After three 8-bit shifts only the top byte remains, so the index is below 256 without a
	// cast.
	t0 = pt[ s0       ];
	t1 ^= t0 << 8;
	t1 ^= t0 >> 24;

	t0 = pt[ (byte)s1 ]; s1 >>= 8;
	uint s = t0 >> 16 | t0 << 16;
	t0 = pt[ (byte)s1 ]; s1 >>= 8;
	s ^= t0 >>  8;
	s ^= t0 << 24;
	t0 = pt[ (byte)s1 ]; s1 >>= 8;
	s ^= t0;
	t0 = pt[ s1       ];
	s ^= t0 << 8;
	s ^= t0 >> 24;

	return
		t1 & 0x0000FFFFU        | s  & 0xFFFF0000U |
		((ulong)(s  & 0x0000FFFFU | t1 & 0xFFFF0000U) << 32);
}

#endregion
#region F64

/// <summary>
/// Both halves run in step: each round rotates the running value right by 8 and XORs in the entry
/// for the next byte, lowest byte first. The low half's result becomes the high word, and the whole
/// is then rotated left by 16.
/// </summary>
private static unsafe ulong F64( uint * pt, ulong o )
{
	ulong  s0 = o;
	ulong  s1 = s0 >> 32;
	       s0 = (ulong)(uint)s0;
	uint   t0 = pt[ (byte)s0 ];
	uint   t1 = pt[ (byte)s1 ];

	s0 >>= 8; s1 >>= 8;
	t0 = pt[ (byte)s0 ] ^ (t0 >>  8) ^ (t0 << 24);
	t1 = pt[ (byte)s1 ] ^ (t1 >>  8) ^ (t1 << 24);

	s0 >>= 8; s1 >>= 8;
	t0 = pt[ (byte)s0 ] ^ (t0 >>  8) ^ (t0 << 24);
	t1 = pt[ (byte)s1 ] ^ (t1 >>  8) ^ (t1 << 24);

	s0 >>= 8; s1 >>= 8;
	t0 = pt[ s0 ] ^ (t0 >>  8) ^ (t0 << 24);
	t1 = pt[ s1 ] ^ (t1 >>  8) ^ (t1 << 24);

	s0 = ((ulong)t0 << 32) | t1;

	return (s0 << 16) | (s0 >> 48);
}

#endregion

#region Rho

/// <summary>
/// a0 takes the old a1; a1 mixes the table function of a1 ^ b4 with a2; a2 mixes the table function
/// of the new a0 ^ (b10 rotated left 17) with the old a0. The old a0 is returned for Lambda.
/// </summary>
private unsafe ulong Rho()
{
	ulong prev = _State.a0;

	if (IntPtr.Size == 4)
	{
		// The a1 expression below still reads the old a1, because only a0 has been reassigned so
		// far.
		_State.a0 = _State.a1;
		_State.a1 =
			F32( _SboxMdsTableAddress, _State.a1 ^ _Buffer.b4 ) ^
			_State.a2 ^ 0XBB67AE8584CAA73BUL;
		_State.a2 =
			F32(
				_SboxMdsTableAddress,
				_State.a0 ^
				((_Buffer.b10 << 17) | (_Buffer.b10 >> 47))
				)
			^ prev ^ 0X3C6EF372FE94F82BUL;
	}
	else
	{
		_State.a1 =
			F64( _SboxMdsTableAddress, (_State.a0 = _State.a1) ^ _Buffer.b4 ) ^
			_State.a2 ^ 0XBB67AE8584CAA73BUL;
		_State.a2 =
			F64(
				_SboxMdsTableAddress,
				_State.a0 ^
				((_Buffer.b10 << 17) | (_Buffer.b10 >> 47))
				)
			^ prev ^ 0X3C6EF372FE94F82BUL;
	}

	return prev;
}

#endregion
#region Lambda

/// <summary>
/// b0 receives the old b15 XOR the a0 that Rho returned.
/// </summary>
private void Lambda( ulong prev_a0 )
{
	ulong b = _Buffer.b15;

	_Buffer.b15 = _Buffer.b14;
	_Buffer.b14 = _Buffer.b13;
	_Buffer.b13 = _Buffer.b12;
	_Buffer.b12 = _Buffer.b11;
	_Buffer.b11 = _Buffer.b10;
	// b14 already holds the old b13 here, so this swaps its 32-bit halves and XORs them into b9,
	// since shifts bind tighter than XOR.
	_Buffer.b10 = _Buffer.b9 ^ _Buffer.b14 << 32 ^ _Buffer.b14 >> 32;
	_Buffer.b9  = _Buffer.b8;
	_Buffer.b8  = _Buffer.b7;
	_Buffer.b7  = _Buffer.b6;
	_Buffer.b6  = _Buffer.b5;
	_Buffer.b5  = _Buffer.b4;
	// b8 was reassigned just above, so this uses the old b7.
	_Buffer.b4  = _Buffer.b3 ^ _Buffer.b8;
	_Buffer.b3  = _Buffer.b2;
	_Buffer.b2  = _Buffer.b1;
	_Buffer.b1  = _Buffer.b0;
	_Buffer.b0  = b ^ prev_a0;
}

#endregion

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

[ SuppressMessage( "Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "The exception is thrown for CAPI compatibility." ) ]
public unsafe Mugi( byte[] key, byte[] iv )
{
	if (key == null)
	{
		throw new ArgumentNullException(
			"key",
			EnvironmentExtension.GetResourceString( "ArgumentNull_Array" )
			);
	}

	if (iv == null)
	{
		throw new ArgumentNullException(
			"iv",
			EnvironmentExtension.GetResourceString( "ArgumentNull_Array" )
			);
	}

	if (key.Length < 16)
	{
		throw new CryptographicException(
			EnvironmentExtension.GetResourceString( "Cryptography_InvalidKeySize" )
			);
	}

	if (iv.Length < 16)
	{
		throw new CryptographicException(
			EnvironmentExtension.GetResourceString( "Cryptography_InvalidIVSize" )
			);
	}

	_SboxMdsTableAddress = (_SboxMdsTable = SboxMdsTable).Address;

	ulong  k0;
	ulong  k1;
	ulong  v0;
	ulong  v1;

	// Only the first 16 bytes of each array are read. The length checks also keep &key[0] from
	// failing on an empty array.
	fixed (byte * pk = &key[ 0 ])
	{
		k0 = GetUnit( pk     );
		k1 = GetUnit( pk + 8 );
	}

	fixed (byte * pv = &iv[ 0 ])
	{
		v0 = GetUnit( pv     );
		v1 = GetUnit( pv + 8 );
	}

	_State.a0 = k0;
	_State.a1 = k1;
	// k0 rotated left by 7 and k1 rotated right by 7, XORed with a constant.
	_State.a2 = (k0 << 7) ^ (k0 >> 57) ^ (k1 << 57) ^ (k1 >> 7) ^ 0X6A09E667F3BCC908UL;
	// While the buffer is zero, Rho's b4 and b10 inputs are zero.
	_Buffer   = new Buffer();

	// After this step a0 equals k1, so buf.b15 receives k1 and the next fifteen steps fill b14
	// down to b0.
	Rho();

	Buffer  buf;

	buf.b15 = _State.a0;
	Rho();
	buf.b14 = _State.a0;
	Rho();
	buf.b13 = _State.a0;
	Rho();
	buf.b12 = _State.a0;
	Rho();
	buf.b11 = _State.a0;
	Rho();
	buf.b10 = _State.a0;
	Rho();
	buf.b9  = _State.a0;
	Rho();
	buf.b8  = _State.a0;
	Rho();
	buf.b7  = _State.a0;
	Rho();
	buf.b6  = _State.a0;
	Rho();
	buf.b5  = _State.a0;
	Rho();
	buf.b4  = _State.a0;
	Rho();
	buf.b3  = _State.a0;
	Rho();
	buf.b2  = _State.a0;
	Rho();
	buf.b1  = _State.a0;
	Rho();
	buf.b0  = _State.a0;

	_State.a0 ^= v0;
	_State.a1 ^= v1;
	_State.a2 ^= (v0 << 7) ^ (v0 >> 57) ^ (v1 << 57) ^ (v1 >> 7) ^ 0X6A09E667F3BCC908UL;

	for (var i = 16; --i != -1;)
	{
		Rho();
	}

	// The buffer built from the key steps takes effect only now.
	_Buffer = buf;

	for (var i = 16; --i != -1;)
	{
		Lambda( Rho() );
	}
}

#endregion
#region Public Methods

/// <summary>
/// ラウンドを繰り返して乱数を生成します。
/// </summary>
///<param name="count">
/// 生成する乱数の個数。
///</param>
///
///<exception cref="ArgumentOutOfRangeException">
/// 引数 <paramref name="count"/> が負数です。
///</exception>

[ SuppressMessage( "Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "The exception is thrown for CAPI compatibility." ) ]
public unsafe byte[] NextRound( int count )
{
	if (count < 0)
	{
		throw new ArgumentOutOfRangeException(
			"count",
			EnvironmentExtension.GetResourceString( "ArgumentOutOfRange_NegativeCount" )
			);
	}

	var buf = new byte[ count * 8 ];

	// Zero count gives an empty array and skips pinning it.
	if (count > 0)
	{
		fixed (byte * p = buf)
		{
			for (var i = 0; i < count; ++i)
			{
				// Output is taken before the step, so the first eight bytes are the a2 left by the
				// constructor.
				PutUnit( p + i * 8 );
				Lambda( Rho() );
			}
		}
	}

	return buf;
}

#endregion
}
}
