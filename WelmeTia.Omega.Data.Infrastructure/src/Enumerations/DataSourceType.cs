/*
 * String constants for data source names; LoadFromProgramData stores Ak2 as DataSourceType.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Enumerations
{
    public static class DataSourceType
    {
        public const string OnlineAk = "OnlineAk";

        public const string Ak2 = "Ak2";

        public const string Automatic = "Automatic";
    }
}
