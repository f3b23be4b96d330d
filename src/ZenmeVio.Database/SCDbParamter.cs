/*
 * Holds one named value that the pools bind to commands with AddWithValue.
 */
namespace ZenmeVio.Database
{
    public class SCDbParamter
    {
        public string ParameterName { get; set; }
        public object ParameterValue { get; set; }
    }
}
