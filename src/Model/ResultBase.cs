/*
 * Result shapes that share error and success fields typed as object; one subtype adds a message,
 * another adds a token and its type.
 */
namespace HIS.ERXConnect.Model
{
    internal class ResultBase
    {
        public object error { get; set; }
        public object success { get; set; }
    }

    internal class ResultAdd : ResultBase
    {
        public string message { get; set; }
    }

    internal class ResultLogin : ResultBase
    {
        public string token { get; set; }
        public string token_type { get; set; }
    }
}
