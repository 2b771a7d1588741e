/*
 * Ignores progress and the contents of every response, and only sets the wait signal when any
 * response arrives.
 */
using melmelor;
using System.Collections.Generic;

namespace LorroTra.Handlers
{
    public class DropResponseHandler : BaseResponseHandler
    {
        public override void onProgress(ProgressMessage progressMessage, string additionalMsg) { }

        public override void onResponse(Dictionary<Parameter, object> response)
        {
            _responseSignal.Set();
        }
    }

}
