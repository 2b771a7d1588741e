/*
 * Reads whole streams or files into byte arrays and formats locations for display, giving "(null)"
 * for a null URI. A file URI is read straight from disk. Any other URI is fetched through
 * WebRequest with revalidating caching and redirects, and the caller's URI is replaced by the
 * address the response came from. Size hints only set initial buffer sizes; the whole body is
 * always copied.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;


namespace Atlas.PalEngine
{
    public static class PalEngineUtil
    {
        /// <summary>
        /// Copies from the stream's current position to its end in 1024-byte chunks and leaves the
        /// stream open.
        /// </summary>
        public static byte[] GetFileContents(Stream s)
        {
            MemoryStream stm = new MemoryStream();
            byte[] buf = new byte[1024];
            int numRead;
            while((numRead = s.Read(buf, 0, buf.Length)) > 0) {
                stm.Write(buf, 0, numRead);
            }
            return stm.ToArray();
        }


        public static string GetLocationName(Uri uri)
        {
            if(uri == null) {
                return "(null)";
            }
            else if(uri.IsFile) {
                return uri.LocalPath;
            }
            else {
                return uri.ToString();
            }
        }


        private static Uri GetEffectiveUri(WebResponse webrsp, Uri defaultUri)
        {
            try {
                // ResponseUri shows the address after redirects; response types that do not
                // support it fall back to the requested URI.
                return webrsp.ResponseUri;
            }
            catch(System.NotSupportedException) {
                return defaultUri;
            }
        }
        

        private static int GetEstimatedSize(WebResponse webrsp, int defaultSize)
        {
            try {
                // An unknown length (-1) or a zero length fails the positive test, so the default
                // is used.
                int contentLength = (int)webrsp.ContentLength;
                if(contentLength > 0) {
                    return contentLength;
                }
            }
            catch(System.NotSupportedException) {
                // don't care, just use default size as estimate
            }
            return defaultSize;
        }
        

        private static void StreamCopy(Stream src, Stream dst, byte[] buffer)
        {
            int len;
            while((len = src.Read(buffer, 0, buffer.Length))  > 0) {
                dst.Write(buffer, 0, len);
            }
        }


        /// <summary>
        /// location is passed by ref so that the caller gets the final address after redirects.
        /// </summary>
        public static byte[] GetFileContents(ref Uri location)
        {
            if(location.IsFile) {
                return File.ReadAllBytes(location.LocalPath);
            }


            WebRequest webreq = WebRequest.Create(location);
            // With Revalidate, a cached copy is used only once the server confirms it is current.
            webreq.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Revalidate);
            HttpWebRequest httpreq = webreq as HttpWebRequest;
            if(httpreq != null) {
                httpreq.AllowAutoRedirect = true;
            }
            WebResponse webrsp = webreq.GetResponse();
            location = GetEffectiveUri(webrsp, location);
            int estSize = GetEstimatedSize(webrsp, 512);


            MemoryStream ms = new MemoryStream(estSize);
            // The buffer is the estimate capped at 4096 bytes: a Content-Length of 1000 gives 1000
            // bytes, 100000 gives 4096, and an unknown length gives 512.
            byte[] buf = new byte[(estSize < 4096) ? estSize : 4096];


            using(Stream rsp = webrsp.GetResponseStream()) {
                StreamCopy(rsp, ms, buf);
            }


            return ms.ToArray();
        }
    }
}
