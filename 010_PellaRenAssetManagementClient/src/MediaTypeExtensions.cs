/*
 * Maps each MediaType to its MIME content-type string.
 */
namespace PellaRen.AssetManagement.Client
{
    static class MediaTypeExtensions
    {
        internal static string GetName(this MediaType mediaType)
        {
            switch (mediaType)
            {
                case MediaType.Json:
                    return "application/json";

                case MediaType.Xml:
                    return "application/xml";

                // Any other value yields null, so callers must handle an unmapped type.
                default:
                    return null;
            }
        }
    }
}
