using System.Xml.Serialization;

namespace WelsaLor.Utilities
{
    public class CreateObject<T>
    {
        /// <summary>
        /// create the object
        /// </summary>
        public CreateObject()
        {
        }
    }
}
