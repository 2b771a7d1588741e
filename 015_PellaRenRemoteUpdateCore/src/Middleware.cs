namespace PellaRen.RemoteUpdateCore
{
    /// <summary>
    /// The middleware a command can target; each has a metadata class in MiddlewareMetadata.
    /// </summary>
    public enum Middleware
    {
        Susanna,
        Figaro,
        RemoteUpdateService,
        Antonio,
        Crowley,
        OperaFigaro,
        Kirby,
        Martin,
        PATPlugin
    }
}
