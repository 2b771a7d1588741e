/*
 * Adds to CommandBase the custom error message and activation method carried by manifest commands
 * such as file writes and reboots.
 */
namespace Atlas.PalEngine
{
    public abstract class ManifestCommandBase : CommandBase
    {
        public string CustomErrorMessage { get { return _customErrorMessage; } set { _customErrorMessage = value; } }
        public CommandActivationMethod ActivationMethod { get { return _activationMethod; } set { _activationMethod = value; } }


        private CommandActivationMethod _activationMethod;


        private string _customErrorMessage;
    }
}
