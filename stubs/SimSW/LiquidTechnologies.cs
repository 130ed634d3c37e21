// Stand-in for the runtime of the data-binding code generator (LiquidTechnologies.Runtime) that the
// scenario file library is built on; it can't be had. Only the serialization options its callers name.
namespace LiquidTechnologies.Runtime
{
    public enum EOLType
    {
        CRLF,
        LF
    }

    public class SerializationContext
    {
        public bool IgnoreNamespaces { get; set; }
    }
}
