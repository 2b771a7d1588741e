namespace RbaLib
{
    partial class RbaMsrDevice
    {
        /// <summary>
        /// Sees each received message before it is queued as an event; sets <see cref="MessageInfo.Handled"/>
        /// on the replies it takes.
        /// </summary>
        private delegate bool MessageFilter(MessageInfo mi);
    }
}
