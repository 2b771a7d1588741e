namespace RbaLib
{
    /// <summary>
    /// Outcome of a "60." configuration write. The terminal's status digit maps straight onto the value
    /// (see WriteConfigReplyMatcher.TryParseReply); CommError stands for no parsable reply.
    /// </summary>
    internal enum WriteConfigResult
    {
        CommError = -1,
        Unspecified = 0,
        Success = 2,
    }
}
