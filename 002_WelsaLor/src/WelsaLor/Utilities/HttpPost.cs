namespace WelsaLor.Utilities
{
    /// <summary>
    /// Hands one decoded request of a listener to the request processor and returns its reply.
    /// </summary>
    public delegate object HttpPost(HttpRequestContext context, object message);
}
