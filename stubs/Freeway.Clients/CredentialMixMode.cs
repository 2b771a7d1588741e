// Stands in for CredentialMixMode of the Freeway gateway client (outside code): how SoapClient
// joins the credentials of a FreewayConfiguration with those already on the request.
namespace Freeway.Clients
{
    public enum CredentialMixMode
    {
        /// <summary>The configuration's client, store and terminal ids are written into the request.</summary>
        UseConsistentCredentials,
        /// <summary>The request keeps its own ids; an id it lacks is taken from the configuration.</summary>
        useRequestCredentialsWithOverrides,
    }
}
