namespace BelsaRix.Ipc.Cmd
{
    /// <summary>
    /// Status codes of a command response (CmdResponse.StatusCode) and of the ajax replies built
    /// from it; the values are the HTTP status codes the components send.
    /// </summary>
    public enum HttpCommSatus
    {
        Success = 200,
        BadRequest = 400,
        InternalServerError = 500
    }
}
