/*
 * Wraps a callback as a script command that reports it can run itself, with SelfExecute passing
 * the script API to the callback and returning its bool.
 */
namespace RbaLib
{
    internal class CpxDelegateScriptCommand : CpxScriptCommand
    {
        private readonly CpxScriptCommandDelegate _callback;

        public CpxDelegateScriptCommand(string commandDesc, CpxScriptCommandDelegate callback, int delay)
            : base(commandDesc, delay)
        {
            _callback = callback;
        }

        /// <summary>
        /// Uses a delay of 0.
        /// </summary>
        public CpxDelegateScriptCommand(string commandDesc, CpxScriptCommandDelegate callback)
            : this(commandDesc, callback, 0)
        {
        }

        internal override bool CanSelfExecute => true;

        internal override bool SelfExecute(CpxMsrDevice.IScriptCommandApi api)
        {
            return _callback(api);
        }
    }
}
