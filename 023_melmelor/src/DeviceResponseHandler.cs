/*
 * Callbacks for a command's progress messages with extra text, and its result dictionary keyed by
 * Parameter.
 */
using System.Collections.Generic;

namespace melmelor
{
    public interface DeviceResponseHandler
    { 
        void onProgress(ProgressMessage progressMessage, string additionalMsg);
        void onResponse(Dictionary<Parameter, object> response);
    }
}
