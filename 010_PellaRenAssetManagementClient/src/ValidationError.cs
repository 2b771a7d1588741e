namespace PellaRen.AssetManagement.Client
{
    public enum ValidationError
    {
        RegistryLockDenied,
        RegistrationDataNotFound,
        NetworkError,
        HttpError
    }
}
