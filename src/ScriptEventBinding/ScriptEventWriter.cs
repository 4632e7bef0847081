using System.Runtime.CompilerServices;
using CarExchangeStorageLib;

namespace ScriptEventBinding
{
	internal partial class ScriptEventWriter
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ScriptEventWriter()
		{
			EnsureInitialized();
			InitializeBase(this);
		}

		/// <summary>
		/// An empty or null script still stores a scriptable item, just without a script event, and
		/// the call returns true.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool AddScriptEvent(IExchangeStorage storage, string script)
		{
			CoScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
			if (!IsNullOrEmpty(script))
			{
				SetScriptEvent(scriptableData, StringTable.StringTable.Lookup(4840), script);
			}
			AddExchangeItem(storage, scriptableData);
			return true;
		}

		/// <summary>
		/// The obfuscator's base-constructor call; there is nothing for it to do here.
		/// </summary>
		internal static void InitializeBase(object instance)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void EnsureInitialized()
		{
			Diagnostics2.HostInitializer.Initialize();
		}

		/// <summary>
		/// Treats null and "" alike.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool IsNullOrEmpty(object text)
		{
			return string.IsNullOrEmpty((string)text);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetScriptEvent(object scriptableData, object eventName, object script)
		{
			((IScriptableExchangeData)scriptableData).SetScriptEventByName((string)eventName, (string)script);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddExchangeItem(object storage, object item)
		{
			((IExchangeStorage)storage).AddItem((IExchangeData)item);
		}
	}
}
