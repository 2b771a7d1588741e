/*
 * Data holders for a find-file exchange with a device. FindFileRequest carries the file path and
 * the hash algorithm name, and FindFileResult carries the answer's status character, the file size
 * and the hash value.
 */
using System;
using System.Xml.Serialization;

namespace MsrLib.Rba
{
    [Serializable]
    public sealed class FindFileRequest
    {
        public const string DefaultDirectory = "HOST";

        private string _filename;
        private string _hashAlgorithm;

        public string Filename
        {
            get { return this._filename; }
            set { this._filename = value; }
        }

        public string HashAlgorithm
        {
            get { return this._hashAlgorithm; }
            set { this._hashAlgorithm = value; }
        }

        public FindFileRequest()
        {
        }

        /// <summary>
        /// A name without a leading '/' is put under the default directory, so "app.cfg" becomes
        /// "/HOST/app.cfg". A null or empty name throws, because its first character is read.
        /// </summary>
        public FindFileRequest(string filename, string hashAlgorithm)
        {
            // Check if the filename includes a location, else we add the default (HOST)
            if (filename[0] != '/')
                filename = "/" + DefaultDirectory + "/" + filename;

            this.Filename = filename;
            this.HashAlgorithm = hashAlgorithm;
        }
    }

    [Serializable]
    public sealed class FindFileResult
    {
        /// <summary>The status characters of a find file answer.</summary>
        public enum ResultStatus
        {
            /// <summary>
            /// Member values are the character codes, so casting Result to ResultStatus gives the
            /// named state.
            /// </summary>
            Found = '0',
            FileNotFound = '1'
        }

        /// <summary>
        /// Holds the raw status character, for example '0' for Found and '1' for FileNotFound.
        /// </summary>
        private char _result;
        private long _fileSize;
        private string _hashValue;

        public char Result
        {
            get { return this._result; }
            set { this._result = value; }
        }

        public long FileSize
        {
            get { return this._fileSize; }
            set { this._fileSize = value; }
        }

        public string HashValue
        {
            get { return this._hashValue; }
            set { this._hashValue = value; }
        }

        public FindFileResult()
        {
        }

    }
}
