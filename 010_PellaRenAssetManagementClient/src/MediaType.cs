namespace PellaRen.AssetManagement.Client
{
    public enum MediaType
    {
        Json,
        Xml
    }
}
