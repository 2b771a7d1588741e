/*
 * Provides static entry points for activating a device against a remote server and for checking an
 * existing registration. Each operation takes a named lock, either Registration.ActivationLock or
 * Registration.RegistrationLock, with the caller's timeout, then checks Locked, then
 * TryInitialize, and only then talks to the server through ServiceClient.Request. Failures go to
 * the optional logger and are rethrown as ValidationException or ActivationException, with an
 * error code naming the step that failed. Activation serializes a request body to JSON, POSTs it,
 * and on a 200 reply stores machineKey, passwordKey and the activation URL through the lock
 * object. IsActivated and GetActivationUrl read the stored registration and report false or null
 * instead of throwing.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace PellaRen.AssetManagement.Client
{
    /// <summary>
    /// This is the static class every consumer of the Asset Management Client should interact with. It exposes
    /// methods to start activation and validate the registration.
    /// </summary>
    public static class AssetManagementClient
    {
        /// <summary>
        /// Returns normally only when the server answers the GET check with 200. Every other
        /// outcome throws ValidationException, and its code tells which step failed: the lock, the
        /// stored data, the network or the HTTP status.
        /// </summary>
        public static void Validate(Uri baseUrl, Uri proxyUrl, int registrationLockTimeoutInMilliseconds, Action<string> logger)
        {
            // The using block releases the lock on every exit path, including each throw below.
            using (var mutex = Registration.RegistrationLock.OpenWriteLock(registrationLockTimeoutInMilliseconds))
            {
                if (!mutex.Locked)
                {
                    if (logger != null)
                        logger.Invoke("Failed to perform validation: Cannot acquire registry lock");

                    throw new ValidationException(ValidationError.RegistryLockDenied);
                }

                Exception registryAccessException;
                // mutex.RegistrationId is read further down, so it is only touched after the
                // stored registration has loaded here.
                if (!mutex.TryInitialize(out registryAccessException))
                {
                    if (logger != null)
                        logger.Invoke(string.Format("Failed to perform validation: {0}", registryAccessException));

                    throw new ValidationException(ValidationError.RegistrationDataNotFound, registryAccessException);
                }

                AssetManagementResponse response;
                try
                {
                    var cmdCheckAppCmdUrl = new Uri(baseUrl, AssetManagementConfigurationSection.CommandCheckEndpoint);
                    // Escaping keeps characters such as '/', '?' or '#' in the registration id
                    // inside one path segment. Without it they would change the path or start a
                    // query.
                    var escapedRegistrationId = Uri.EscapeDataString(mutex.RegistrationId);
                    var escapedApplicationName = Uri.EscapeDataString(RemoteApplication.EmvEngine.GetName());
                    // The query always carries aggregateName with no value, as "aggregateName=".
                    var escapedAggregateName = string.Empty;
                    var cmdCheckUniqueAppCmdUrl = $"applicationName={escapedApplicationName}" +
                                                    $"&aggregateName={escapedAggregateName}";
                    // The escaped id is resolved as a relative path against the check URL. By the
                    // same rule, it replaces that URL's last segment unless the URL ends with '/'.
                    var uriBuilder = new UriBuilder(new Uri(cmdCheckAppCmdUrl, escapedRegistrationId));
                    // UriBuilder.Query returns the query with its leading '?', and the setter adds
                    // one back, so Substring(1) avoids a doubled "??". A lone "?" counts as empty.
                    // For example, an existing "?x=1" becomes
                    // "x=1&applicationName=...&aggregateName=".
                    uriBuilder.Query = uriBuilder.Query != null && uriBuilder.Query.Length > 1
                        ? uriBuilder.Query.Substring(1) + "&" + cmdCheckUniqueAppCmdUrl
                        : cmdCheckUniqueAppCmdUrl;
                    var commandUrlNXT = uriBuilder.Uri;
                    // Any exception from building the URL or from the request itself, including a
                    // malformed URI, is caught below and reported as NetworkError.
                    response = ServiceClient.Request(RemoteApplication.EmvEngine, commandUrlNXT, proxyUrl, HttpMethod.Get, null, MediaType.Json, mutex);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.Invoke(string.Format("Failed to perform validation: {0}", ex));

                    throw new ValidationException(ValidationError.NetworkError, ex);
                }

                // Only 200 counts as success; another 2xx such as 204 also throws. The status code
                // and body are logged but not attached to the exception.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    if (logger != null)
                        logger.Invoke(string.Format("Failed to perform validation: Server responded with [{0}] JSON: [{1}]", (int)response.StatusCode, response.Content));

                    throw new ValidationException(ValidationError.HttpError);
                }
            }
        }


        /// <summary>
        /// Starts activation by sending to the enterprise server the activation key. If a registration already
        /// exists in the registry, an error will be thrown.
        /// </summary>
        /// <param name="activationUrl"></param>
        /// <param name="activationKey">Activation key. When using the emulator, it can be ignored.</param>
        /// <param name="activationLockTimeoutInMilliseconds"></param>
        /// <param name="forceActivation"></param>
        /// <param name="logger"></param>
        public static void Activate(Uri activationUrl, string activationKey,
            int activationLockTimeoutInMilliseconds, bool forceActivation, Action<string> logger)
        {
            // The key string becomes the whole request body, sent with no proxy. JsonConvert
            // writes a string as a JSON string literal, so abc is posted as "abc", and a null key
            // is posted as null.
            Activate(activationUrl, activationKey, null, activationLockTimeoutInMilliseconds, forceActivation, logger);
        }

        /// <summary>
        /// Starts activation by sending to the enterprise server the storeId and terminalId to be used in credential activation.
        /// If a registration already exists in the registry, an error will be thrown.
        /// </summary>
        /// <param name="activationUrl"></param>
        /// <param name="storeId">StoreId required for credential activation.</param>
        /// <param name="terminalId">TerminalId required for credential activation.</param>
        /// <param name="clientId">Optional ClientId required for credential activation.</param>
        /// <param name="activationLockTimeoutInMilliseconds"></param>
        /// <param name="forceActivation"></param>
        /// <param name="logger"></param>
        public static void ActivateWithStoreIdAndTerminalId(Uri activationUrl, string storeId, string terminalId,
            string clientId, int activationLockTimeoutInMilliseconds, bool forceActivation, Action<string> logger)
        {
            // Delegates with a null proxy URL.
            ActivateWithStoreIdAndTerminalId(activationUrl, null, storeId, terminalId, clientId, activationLockTimeoutInMilliseconds, forceActivation, logger);
        }


        /// <summary>
        /// Starts activation by sending to the enterprise server the storeId and terminalId to be used in credential activation.
        /// If a registration already exists in the registry, an error will be thrown.
        /// </summary>
        /// <param name="activationUrl"></param>
        /// <param name="proxyUrl"></param>
        /// <param name="storeId">StoreId required for credential activation.</param>
        /// <param name="terminalId">TerminalId required for credential activation.</param>
        /// <param name="clientId">Optional ClientId required for credential activation.</param>
        /// <param name="activationLockTimeoutInMilliseconds"></param>
        /// <param name="forceActivation"></param>
        /// <param name="logger"></param>
        public static void ActivateWithStoreIdAndTerminalId(Uri activationUrl, Uri proxyUrl, string storeId, string terminalId, 
            string clientId, int activationLockTimeoutInMilliseconds, bool forceActivation, Action<string> logger)
        {
            object activationRequestBody;
            // clientId is sent only when it is non-empty. The anonymous type's property names
            // become the JSON keys, giving {"clientId":..,"storeId":..,"terminalId":..} or
            // {"storeId":..,"terminalId":..}.
            if (!string.IsNullOrEmpty(clientId))
                activationRequestBody = new { clientId, storeId, terminalId };
            else
                activationRequestBody = new { storeId, terminalId };


            Activate(activationUrl, activationRequestBody, proxyUrl, activationLockTimeoutInMilliseconds, forceActivation, logger);
        }

        /// <summary>
        /// Shared by every activation overload. It holds the activation lock throughout, optionally
        /// refuses when a registration already exists, POSTs the body, and saves the returned keys.
        /// Each failure throws ActivationException after logging.
        /// </summary>
        public static void Activate(Uri activationUrl, object body, Uri proxyUrl,
            int activationLockTimeoutInMilliseconds, bool forceActivation, Action<string> logger)
        {
            // The activation lock is held across the duplicate check, the request and the save, so
            // callers sharing this lock cannot interleave activations.
            using (var mutex = Registration.ActivationLock.AcquireLock(activationLockTimeoutInMilliseconds))
            {
                Exception accessException;

                if (!mutex.Locked)
                {
                    if (logger != null)
                        logger.Invoke("Failed to perform activation: Timeout waiting for activation lock");

                    throw new ActivationException(ActivationError.RegistryLockDenied);
                }

                if (!mutex.TryInitialize(out accessException))
                {
                    if (logger != null)
                        logger.Invoke(string.Format("Failed to perform activation: {0}", accessException));

                    throw new ActivationException(ActivationError.RegistryAccessDenied, accessException);
                }

                // The refusal needs both the registration lock and a loadable stored registration.
                // If the lock times out or the data fails to load, activation goes ahead, so a
                // busy lock is treated as not activated. forceActivation skips this check
                // entirely.
                if (forceActivation == false)
                {
                    using (var registrationMutex = Registration.RegistrationLock.OpenWriteLock(activationLockTimeoutInMilliseconds))
                    {
                        if (registrationMutex.Locked &&
                            registrationMutex.TryInitialize(out accessException) == true)
                        {
                            if (logger != null)
                                logger.Invoke("Failed to perform activation: Registration entries already exist in the registry");

                            throw new ActivationException(ActivationError.AlreadyActivated);
                        }
                    }
                }

                AssetManagementResponse response;
                try
                {
                    // A null body serializes to the JSON text null and is still posted.
                    var json = JsonConvert.SerializeObject(body);
                    // No lock object is passed, unlike in Validate, and the application is given
                    // as RemoteApplication.Unknown.
                    response = ServiceClient.Request(RemoteApplication.Unknown, activationUrl,
                        proxyUrl, HttpMethod.Post, json, MediaType.Json);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.Invoke(string.Format("Failed to perform activation: {0}", ex));

                    throw new ActivationException(ActivationError.NetworkError, ex);
                }

                // A 200 reply with an empty or whitespace-only body is reported as an invalid
                // activation key rather than as success.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (string.IsNullOrWhiteSpace(response.Content))
                    {
                        if (logger != null)
                            logger.Invoke("Failed to perform activation: Activation key is invalid");

                        throw new ActivationException(ActivationError.InvalidActivationKey);
                    }

                    // The reply must be a flat JSON object with string values. A missing
                    // machineKey or passwordKey throws KeyNotFoundException, and malformed JSON
                    // throws from Newtonsoft. Both escape unwrapped and unlogged, since they occur
                    // outside the try block.
                    var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
                    // Storing activationUrl is what later lets GetActivationUrl return it.
                    mutex.SaveRegistrationData(data["machineKey"], data["passwordKey"], activationUrl.ToString());
                }
                else
                {
                    if (logger != null)
                        logger.Invoke(string.Format("Failed to perform activation: Server responded with [{0}] JSON: [{1}]", (int)response.StatusCode, response.Content));

                    throw new ActivationException(ActivationError.HttpError);
                }
            }
        }

        /// <summary>
        /// Works under the activation lock. It refuses with AlreadyActivated when a registration
        /// can be loaded, and otherwise passes the flag to the lock object.
        /// </summary>
        public static void DisableAutoActivation(bool disable, int activationLockTimeoutInMilliseconds,
            Action<string> logger)
        {
            using (var mutex = Registration.ActivationLock.AcquireLock(activationLockTimeoutInMilliseconds))
            {
                if (!mutex.Locked)
                {
                    if (logger != null)
                        logger.Invoke("Failed to disable auto activation: Timeout waiting for activation lock");

                    throw new ActivationException(ActivationError.RegistryLockDenied);
                }

                Exception accessException;
                if (!mutex.TryInitialize(out accessException))
                {
                    if (logger != null)
                        logger.Invoke(string.Format("Failed to disable auto activation: {0}", accessException));

                    throw new ActivationException(ActivationError.RegistryAccessDenied, accessException);
                }

                // IsActivated takes the registration lock while the activation lock is still held,
                // the same order Activate uses. If that lock times out, this counts as not
                // activated, and the flag is written.
                if (IsActivated(activationLockTimeoutInMilliseconds))
                {
                    if (logger != null)
                        logger.Invoke("Failed to disable auto activation: already activated");

                    throw new ActivationException(ActivationError.AlreadyActivated);
                }

                mutex.DisableAutoActivation(disable);
            }
        }
        
        /// <summary>
        /// Returns true only when the lock is acquired within the timeout and the stored
        /// registration loads. A timeout returns false instead of throwing, so a busy lock cannot
        /// be told apart from no activation.
        /// </summary>
        public static bool IsActivated(int activationLockTimeoutInMilliseconds)
        {
            using (var mutex = Registration.RegistrationLock.OpenWriteLock(activationLockTimeoutInMilliseconds))
            {
                Exception exObject;
                return mutex.Locked && mutex.TryInitialize(out exObject);
            }
        }

        /// <summary>
        /// Returns the activation URL saved by Activate, or null when the lock times out or no
        /// registration loads.
        /// </summary>
        public static string GetActivationUrl(int activationLockTimeoutInMilliseconds)
        {
            using (var mutex = Registration.RegistrationLock.OpenWriteLock(activationLockTimeoutInMilliseconds))
            {
                Exception exObject;
                if (mutex.Locked && mutex.TryInitialize(out exObject))
                {
                    return mutex.ActivationUrl;
                }
            }
            return null;
        }
    }
}
