namespace BelsaRix.Modules.Rpc
{
    /// <summary>
    /// Credentials taken from an XML-RPC request's Basic Authorization header ("user:password").
    /// RpcListener compares Password as sent with the account's stored password hash.
    /// </summary>
    public class LoginModel
    {
        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
