namespace PellaRen.AssetManagement.Client
{
    public enum ActivationError
    {
        RegistryLockDenied,
        RegistryAccessDenied,
        AlreadyActivated,
        NetworkError,
        InvalidActivationKey,
        HttpError,
        Active,
        AlreadyExists,
        DUPLICATE
    }
}
