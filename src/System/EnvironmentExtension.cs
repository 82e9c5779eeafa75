namespace System
{

#region Using Directives

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

#endregion

/// <summary>
/// <see cref="Environment"/> クラスに新しい機能を追加します。
/// </summary>

[ SuppressMessage( "Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Justification = "To suppress CS0628." ) ]
internal static class EnvironmentExtension
{

#region Private Data Members

private static ResourceManager _ResourceManager;

#endregion

#region Internal Static Methods

/// <summary>
/// リソースからメッセージを取得します。
/// </summary>
///<param name="key">
/// リソースから取得するメッセージの識別子。
///</param>
///
///<returns>
/// リソースから取得したメッセージ。
///</returns>

[ DebuggerStepThrough() ]
internal static string GetResourceString( string key )
{
	// Concurrent first calls may each build a manager; CompareExchange keeps only the first.
	if (_ResourceManager == null)
	{
		Interlocked.CompareExchange(
			ref _ResourceManager,
			new ResourceManager( "mscorlib", Assembly.Load( "mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" ) ),
			null
			);
	}

	// A null or empty key yields a null message instead of a lookup.
	if (!string.IsNullOrEmpty( key ))
	{
		try
		{
			return _ResourceManager.GetString( key, CultureInfo.CurrentCulture );
		}
		catch (MissingManifestResourceException)
		{
			// A runtime whose mscorlib holds no such resources gives a null message as well, so
			// each exception keeps its default message.
			return null;
		}
	}
	else
	{
		return null;
	}
}

/// <summary>
/// リソースから取得したメッセージに含まれる書式項目を、
/// 指定した可変個引数配列の値に置換した結果を取得します。
/// </summary>
///<param name="key">
/// リソースから取得するメッセージの識別子。
///</param>
///<param name="values">
/// 書式項目を含むメッセージ文字列に置換する値の配列。
///</param>
///
///<returns>
/// リソースから取得したメッセージに含まれる書式項目を、
/// 指定した可変個引数配列の値に置換した結果。
///</returns>

[ DebuggerStepThrough() ]
internal static string GetResourceString( string key, params object[] values )
{
	// A missing resource gives a null format string, which string.Format rejects.
	return string.Format( GetResourceString( key ), values );
}

#endregion
}

}
