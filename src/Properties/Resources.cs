namespace RallaRix.Properties
{
    /// <summary>
    /// The program's resources (the protocol texts and one message) are not part of the sources;
    /// each stands for itself as the placeholder "[name]".
    /// </summary>
    internal static class Resources
    {
        internal static string BUILD_PROJECT => "[BUILD_PROJECT]";
        internal static string Delphi => "[Delphi]";
        internal static string FOLDER_CONTAINER_MAIN => "[FOLDER_CONTAINER_MAIN]";
        internal static string m789_licon => "[m789_licon]";
        internal static string protocol_N_Electrical_Repair => "[protocol_N_Electrical_Repair]";
        internal static string protocol_N_M74_M12_NF_5 => "[protocol_N_M74_M12_NF_5]";
        internal static string protocol_N_M86_NF => "[protocol_N_M86_NF]";

        internal static object AwJ1StH95() => "[AwJ1StH95]";
        internal static object NOjKPo5a5() => "[NOjKPo5a5]";
        internal static object OIZHHjJWt() => "[OIZHHjJWt]";
        internal static object UxHskWLE7() => "[UxHskWLE7]";
        internal static object rvnmVvpKN() => "[rvnmVvpKN]";
        internal static object tur2KFrcw() => "[tur2KFrcw]";
        internal static object wC9ATam0X() => "[wC9ATam0X]";
    }
}
