/*
 * Parses numbers leniently, returning 0 on failure, and builds void requests that undo approved
 * transactions. It handles two message forms. The first is POSRequest/POSResponse, which may
 * arrive as objects or as serialized strings. The second is a string message split on FS, where
 * the void reuses the original request with two fields changed. Each void builder returns null
 * when the original should not be voided.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Linq;
 
 

namespace WelsaLor.Utilities
{
    public class ConvertEx
    {

		/// <summary>
		/// Bit flags that CheckIfShouldVoidForMicrosMessage tests against the request's type field.
		/// </summary>
		const int Auth = 1;
		const int refund = 256;

        
        const char FS = (char) 0x1C;
        
       
 
       

		/// <summary>
		/// Null, empty or non-numeric text gives 0, so a stored 0 cannot be told apart from a
		/// failed parse.
		/// </summary>
		public static int ToInt32(String val)
		{
			int ret;
			if (!Int32.TryParse(val, out ret))
				return 0; // not much else to do
			return ret;
		}

		public static Int64 XmlNodeToInt64(XmlNode node)
		{
			if (node == null)
				return 0;
			long ret;
			if (!Int64.TryParse(node.InnerText, out ret))
				return 0; // not much else to do
			return ret;
		}

		public static Double XmlNodeToDouble64(XmlNode node)
		{
			if (node == null)
				return 0;
			double ret;
			if (!Double.TryParse(node.InnerText, out ret))
				return 0; // not much else to do
			return ret;
		}

		/// <summary>
		/// The void takes its RequestId from the response and its store, terminal, client,
		/// environment, floor limit and merchant reference from the original request.
		/// </summary>
		public static object ConvertPosResponceToVoidPostRequest(object responceObject, object origialRequestObject)
		{
			POSResponse originalResponce = ConvertToPosResponse(responceObject);
			POSRequest originalRequest = ConvertToPosRequest(origialRequestObject);

			if (!ShouldVoidResponce(originalResponce, originalRequest))
			{
				return null;
			}

			return new POSRequest
			{
                RequestType = POSRequestType.Void,
                RequestId = originalResponce.RequestId,
                StoreId = originalRequest.StoreId,
				TerminalId = originalRequest.TerminalId,						
				ClientId = originalRequest.ClientId,
				ClientEnvironment = originalRequest.ClientEnvironment,
				FloorLimit = originalRequest.FloorLimit,
				MerchantReferenceCode = originalRequest.MerchantReferenceCode
			};			
		}

		public static object ConvertHttpPosResponceToVoidPostRequest(object responceObject, object origialRequestObject)
		{
			POSRequest posRequest = ConvertPosResponceToVoidPostRequest(responceObject, origialRequestObject) as POSRequest;
			if (posRequest == null)
			{
				return null;
			}
            return Serialize.SerializeForTransportOrStorage(posRequest);
		}

        public static POSResponse ConvertToPosResponse(Object response)
        {
            POSResponse originalResponse = response as POSResponse;
            if (originalResponse == null)
            {
                string originalString = (string)response;
                // Text before "<POSResponse>" is skipped so that a string with leading content can
                // still be deserialized. An argument that is neither a POSResponse nor a string
                // fails the cast.
                int startIndex = originalString.IndexOf("<POSResponse>");
                originalResponse = Serialize.Deserialize<POSResponse>(originalString.Substring(startIndex),false);
            }
            return originalResponse;
        }

        private static POSRequest ConvertToPosRequest(Object request)
		{
            POSRequest originalRequest = request as POSRequest;
			if (originalRequest == null)
			{
                originalRequest = Serialize.Deserialize<POSRequest>((string)request, false);
			}
			return originalRequest;
		}

		/// <summary>
		/// Only an approved response (Decision "A") to an Auth, Sale or Refund request is voided.
		/// </summary>
		private static bool ShouldVoidResponce(POSResponse responce, POSRequest request)
		{
			if (responce.Decision != "A")
			{
				return false;
			}
            switch (request.RequestType)
            {
                case POSRequestType.Auth:
				case POSRequestType.Sale:
                case POSRequestType.Refund :
                        return true;
                default:
                    break;
            }
			return false;
		}


		public static string ConvertMicrosMessageToVoid(Object response, Object request)
		{
			string originalResponse = (string)response;
			string originalRequest = (string)request;

			if (!CheckIfShouldVoidForMicrosMessage(originalResponse, originalRequest))
			{
				return null;
			}

			string[] responseParts = originalResponse.Split(ConvertEx.FS);
			string[] requestParts = originalRequest.Split(ConvertEx.FS);
			// Both messages are split on FS. Field 11 of the request is set to "64" and field 26
			// takes field 18 of the response, and then the fields are joined back together.
			requestParts[11] = "64";
			requestParts[26] = responseParts[18];
			return string.Join(FS.ToString(), requestParts);
		}

		private static bool CheckIfShouldVoidForMicrosMessage(string response, string request)
		{
			Regex isAuthorizeRequestRegex = new Regex("^\u0001(.)*\u0002" + ConvertEx.FS + "(.)* ISLPAY2" + ConvertEx.FS);
			if (!isAuthorizeRequestRegex.IsMatch(request))
			{
				return false;
			}
			try
			{
				// Field 11 must carry the Auth bit or the refund bit, so 257 passes and 2 fails,
				// and response field 2 must equal 1. A missing or non-numeric field throws inside
				// the try, and the method returns false.
				int type = int.Parse(request.Split(ConvertEx.FS)[11]);
				if (((type & Auth) != Auth) && ((type & refund) != refund))
				{
					return false;
				}
				if (int.Parse(response.Split(ConvertEx.FS)[2]) == 1)
				{
					return true;
				}
			}
		    catch { }

			return false;
		}

	}
}
