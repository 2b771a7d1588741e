/*
 * Joins the shared wait signal with the DeviceResponseHandler callbacks and leaves progress and
 * response handling to subclasses.
 */
using melmelor;
using System.Collections.Generic;

namespace LorroTra.Handlers
{
    public abstract class BaseResponseHandler : BaseHandler, DeviceResponseHandler
    {
        public abstract void onProgress(ProgressMessage progressMessage, string additionalMsg);
        public abstract void onResponse(Dictionary<Parameter, object> response);
    }
}
