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
