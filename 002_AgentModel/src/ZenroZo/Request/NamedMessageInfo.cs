/*
 * Holds two settable strings, a message and a connection name.
 */
namespace ZenroZo.Request
{
    public class NamedMessageInfo
    {
        public string Message { get; set; }
        public string ConnectionName { get; set; }
    }
}
