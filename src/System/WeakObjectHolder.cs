/*
 * Holds an object weakly and creates a new one with its parameterless constructor whenever the
 * target is null or has been collected.
 */
namespace System
{

#region Using Directives

using System.Runtime.CompilerServices;

#endregion

/// <summary>
/// 弱参照メモリオブジェクトを保持します。
/// </summary>
///
///<typeparam name="T">
/// メモリオブジェクトの型。
///</typeparam>

internal sealed class WeakObjectHolder<T> : WeakReference
	where T : class, new()
{

#region Public Constructors

public WeakObjectHolder() : base( null )
{
}

#endregion
#region Public Properties

/// <summary>
/// メモリオブジェクトを取得します。
/// </summary>

public T Target
{
	[ MethodImpl( MethodImplOptions.Synchronized ) ]
	get
	{
		object obj;

		// The synchronized getter locks the holder, so concurrent readers create at most one
		// replacement.
		if ((obj = base.Target) == null)
		{
			base.Target = obj = new T();
		}

		return (T)obj;
	}
}

#endregion
}

}
