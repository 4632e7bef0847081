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
		/// An empty or null event name still stores a scriptable item, just without a script event,
		/// and the call returns true.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool AddScriptEvent(IExchangeStorage storage, string eventName)
		{
			CoScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
			if (!IsEmptyName(eventName))
			{
				SetScriptEvent(scriptableData, StringTable.StringTable.Lookup(4840), eventName);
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
		internal static bool IsEmptyName(object name)
		{
			return string.IsNullOrEmpty((string)name);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetScriptEvent(object scriptableData, object eventKey, object eventName)
		{
			((IScriptableExchangeData)scriptableData).SetScriptEventByName((string)eventKey, (string)eventName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddExchangeItem(object storage, object item)
		{
			((IExchangeStorage)storage).AddItem((IExchangeData)item);
		}
	}
}
