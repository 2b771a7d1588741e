namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
    ///<summary>A definition of a middleware-specific "Other" file</summary>
    public class ExtraFile
    {
        ///<summary>A friendly name to identify this file.</summary>
        public string FriendlyName { get; set; }

        ///<summary>The default path for this value.</summary>
        public string DefaultPath { get; set; }

        ///<summary>The optional key that exists in the middleware's executable's config file that defines where this file is located.</summary>
        public string AppSettingKey { get; set; }

        /// <summary>
        /// Flag indicating whether the value within the app setting with the provided AppSettingKey
        /// is a filename or a path. True will assume it is a path. False will assume it is a full
        /// filename (including its path).
        /// </summary>
        public bool AppSettingPathOnly { get; set; }
    }
}
