/*
 * Holds one namespace string as a constant for other code.
 */
namespace WelsaLor
{

    internal class SusannaNamespace
    {
        public const string SusannaNamespaceName = "http://vendor.example/susanna/1.0/";
    }
}
