/*
 * Handles name-value-pair transactions by casting the message to POSRequest and running it through
 * a fresh InputBase for the request's context.
 */
using System;
using Atlas.Utilities;
using WelsaLor;
using WelsaLor.Utilities;
using OperaServiceLibrary.PosiTouch;
using Atlas.Http;
using System.Data.SQLite;
using MsrLib.Logging;

namespace OperaServiceLibrary {
	using static OperaServiceLibrary.Data.Database;

	public class NvpMessage {
		InputBase _ib ;

		#region NvpMessage.NvpMessage()
		internal NvpMessage(HttpRequestContext context)	{
			_ib = new InputBase(context) ;
		}
		#endregion

		#region NvpMessage.DoIt()
		internal object DoIt(Object message) {
			// A message that is not a POSRequest throws InvalidCastException here.
			return _ib.RunRequest((POSRequest)message) ;
		}
		#endregion
  }
}
