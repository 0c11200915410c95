/*
 * Two-valued outcome of a web API call: success or error.
 */
namespace WelmeTia.Omega.Data.Rest
{
    public enum WebApiResultType
    {
        Success,
        Error
    }
}
