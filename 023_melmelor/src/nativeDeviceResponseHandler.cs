using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace melmelor
{
    /// <summary>
    /// The <code>nativeDeviceResponseHandler</code> entity is a class
    /// which wraps <code>DeviceResponseHandler</code> object to native.
    /// This class convert native responses into managed responses.
    /// </summary>
    public class nativeDeviceResponseHandler
    {

        /// <summary>
        /// Keeps each wrapper reachable by its managed handler so the delegates given to native
        /// code are not garbage collected before the native side calls them.
        /// </summary>
        private static ReferenceKeeper<DeviceResponseHandler, nativeDeviceResponseHandler> _ReferenceKeeper = new ReferenceKeeper<DeviceResponseHandler, nativeDeviceResponseHandler>();


        protected DeviceResponseHandler responseHandler;
        /// <summary>
        ///The delegate for the OnProgress
        ///callback.
        /// </summary>
        public DeviceManager.onProgressCallbackDel onProgressCallbackDel;


        ///The delegate for the onResponse
        ///callback.
        public DeviceManager.onResponseCallbackDel onResponseCallbackDel;
        /// <summary>
        /// Filled by one native reply, handed to the application, then replaced by a new map.
        /// </summary>
        private Dictionary<Parameter, Object> response = new Dictionary<Parameter, Object>();


        /// <summary>
        /// Returns the wrapper kept for this handler; the factory runs only when the handler has no
        /// wrapper yet.
        /// </summary>
        public static nativeDeviceResponseHandler Attach(DeviceResponseHandler dev)
        {

            return _ReferenceKeeper.Attach(dev, _mydev => new nativeDeviceResponseHandler(_mydev));
        }

        /// <summary>
        /// Releases the kept wrapper; after this its delegates must no longer be called from native
        /// code.
        /// </summary>
        public static void Detach(DeviceResponseHandler dev)
        {
            _ReferenceKeeper.Detach(dev);
        }

        private nativeDeviceResponseHandler(DeviceResponseHandler devRespHandler)
        {
            responseHandler = devRespHandler;

            // Stored in fields so the delegates stay alive as long as this object does.
            onProgressCallbackDel = onNativeProgress;
            onResponseCallbackDel = onNativeResponse;
        }

        /// <summary>
        /// To call the <code>onProgress</code>
        /// method on <code>DeviceResponseHandler</code> object
        /// </summary>
        /// <param name="progressMsg">ProgressMessage</param>
        /// <param name="additionalMsg">text to be included in parameters</param>
        public virtual void onNativeProgress(ProgressMessage progressMsg, string additionalMsg)
        {
            responseHandler.onProgress(progressMsg, additionalMsg);
        }

        /// <summary>
        /// To call the <code>onResponse</code>
        /// method on <code>DeviceResponseHandler</code> object
        /// </summary>
        /// <param name="responseMap">An array of all the responses</param>
        public virtual void onNativeResponse(IntPtr responseMap, Int32 data_size)
        {
            
            // data_size counts keys and values together, so it must be even or the read of the
            // value at i + 1 goes past the array.
            IntPtr[] dataarray = new IntPtr[data_size];

            Marshal.Copy(responseMap, dataarray, 0, data_size);

            // Steps by two to take one key and its value on each pass.
            for (int i = 0; i < data_size; i = i + 2)
            {

                String key = Marshal.PtrToStringAnsi(dataarray[i]);

                Parameter par = RUAParameter.getParameterFromString(key);

                String value = Marshal.PtrToStringAnsi(dataarray[i + 1]);

                // The value is a list of identifiers separated by ';', each with three
                // comma-separated fields, for example "a,b,c;d,e,f" gives two identifiers.
                if (par == Parameter.ListOfApplicationIdentifiers)
                {
                    List<ApplicationIdentifier> list = new List<ApplicationIdentifier>();
                    char[] delimeters1 = { ';' };
                    // Empty entries, such as from a trailing ';', are dropped before parsing.
                    string[] outputStrings1 = value.Split(delimeters1,
                                StringSplitOptions.RemoveEmptyEntries);
                    foreach (string outputString in outputStrings1)
                    {
                        char[] delim = { ',' };
                        // Each entry must hold at least three fields or indexing throws.
                        string[] outputStrings = outputString.Split(delim);
                        ApplicationIdentifier aid = new ApplicationIdentifier(outputStrings[0], outputStrings[1], outputStrings[2]);
                        list.Add(aid);
                    }

                    response.Add(par, list);
                }

                else if (par == Parameter.ReaderVersionInfo)
                {
                    ReaderVersionInfo readerVersionInfo = ReaderVersionInfo.getreaderVersionInfoFrmJson(value);
                    response.Add(par, readerVersionInfo);
                }

                else if (par == Parameter.ReaderVersionInfoExt)
                {
                    ReaderVersionInfoExt readerVersionInfoExt = ReaderVersionInfoExt.getreaderVersionInfoFrmJson(value);
                    response.Add(par, readerVersionInfoExt);
                }

                else if (par == Parameter.KeyMappingInfo)
                {
                    Key keyMap = Key.getKeyMapInfoFrmJson(value);
                    response.Add(par, keyMap);
                }

                else if (par == Parameter.IsDeviceCharging)
                {
                    // Accepts only text Convert.ToBoolean understands, such as "True" or "false";
                    // other text throws.
                    response.Add(par, Convert.ToBoolean(value));
                }

                else if (par == Parameter.CardInsertionStatus)
                {
                    // Any text other than the two known states stays Unknown.
                    CardInsertionStatus cardInsertionStatus = CardInsertionStatus.Unknown;

                    if (value == "CardFullyInserted")
                    {
                        cardInsertionStatus = CardInsertionStatus.CardFullyInserted;
                    }
                    else if (value == "CardFullyRemoved")
                    {
                        cardInsertionStatus = CardInsertionStatus.CardFullyRemoved;
                    }

                    response.Add(par, cardInsertionStatus);
                }

                else if (par == Parameter.VASData)
                {
                    VasData vasData = VasData.getVasDataFrmJson(value);
                    response.Add(par, vasData);
                }

                else
                {

                    // Dictionary.Add throws on a repeated key; a repeated plain-string parameter
                    // is skipped so the first value is kept.
                    try
                    {
                        response.Add(par, value);
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                }
            }
			
			// The response goes to the application only while a handler is present; then a new map
			// replaces it and the wrapper is released, so one reply ends the request.
			if (responseHandler != null)
			{
				responseHandler.onResponse(response);
				response = new Dictionary<Parameter, Object>();
				Detach(responseHandler);
			}
            
        }

    }
}
