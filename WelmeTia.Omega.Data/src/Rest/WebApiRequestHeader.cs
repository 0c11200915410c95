/*
 * An immutable name and value pair that WebApiClient adds as an HTTP header to each request it
 * sends.
 */
namespace WelmeTia.Omega.Data.Rest
{
    public class WebApiRequestHeader
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        public WebApiRequestHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
