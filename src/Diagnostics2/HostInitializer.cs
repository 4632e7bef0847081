namespace Diagnostics2
{
    /// <summary>
    /// The obfuscator's start-up call; there is nothing for it to do here.
    /// </summary>
    internal static class HostInitializer
    {
        public static void Initialize()
        {
        }
    }
}

namespace ExchangeDriverLib
{
    internal partial class IsoTpExchangeBuilder
    {
        /// <summary>
        /// The obfuscator's base-constructor call; there is nothing for it to do here.
        /// </summary>
        internal static void MdVWmJUa6vr6gJgtbIm(object instance)
        {
        }
    }
}

namespace ScriptEventBinding
{
    internal partial class ScriptEventWriter
    {
        /// <summary>
        /// The obfuscator's base-constructor call; there is nothing for it to do here.
        /// </summary>
        internal static void NeYXJxUJggmk25fHC0G(object instance)
        {
        }
    }
}

namespace RangeAllocation
{
    internal partial class RangeAllocator
    {
        /// <summary>
        /// The obfuscator's base-constructor call; there is nothing for it to do here.
        /// </summary>
        internal static void iOvFRGU9UyQIWhWyfJQ(object instance)
        {
        }
    }
}
