namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// A request this server does not run; it is answered with the response it gives.
    /// </summary>
    public interface IUnsupportedRequest
    {
        string RequestType { get; }
        string ErrorMessage { get; }
        IPosResponse GetResponse();
    }
}
