using System;

namespace Atlas.PalEngine
{
    /// <summary>
    /// Runs one package against one terminal: executes the manifest commands, then builds and runs
    /// the verify list. Owns the content reader and disposes it; the device adapter is recreated
    /// whenever the device drops off.
    /// </summary>
    public class PalPackageEngine : IDisposable
    {
        private const string ComponentName = "PalPackageEngine";

        private readonly IPalAgentDatabase       _db;
        private readonly IPalDeviceAdapterFactory _devFactory;

        private readonly PalPackageDat<ManifestCommandBase>   _manifest;
        private readonly PalPackageDat<VerifyCommandBase>     _verify;
        private readonly PalComponentLogger                   _logger;
        private readonly IPalPackageContentReader             _fileDataSource;

        private readonly bool _installed;
        /// <summary>
        /// Null means not yet known; false forces the manifest to run again even when the package
        /// is marked installed.
        /// </summary>
        private          bool? _validated;

        public bool RequiresValidation
        {
            get
            {
                // Validation runs only when a verify list exists and holds at least one command;
                // an empty list leaves the result as not validated (null).
                return (_verify != null) && (_verify.Commands != null) && (_verify.Commands.Length > 0);
            }
        }

        /// <summary>
        /// Milliseconds; SetAttachTimeout never lets this fall below the one minute default.
        /// </summary>
        private int _reattachTimeout = DEFAULT_REATTACH_TIMEOUT;

        public struct ExecutionResult
        {
            public bool              Written;
            public bool?             Validated;
            public string            Message;
            public ValidationResult[] ValidationResults;
        };

        public PalPackageEngine(PalExecutionContext             ctx,
                                PalPackageDat<ManifestCommandBase> manifest,
                                PalPackageDat<VerifyCommandBase> verify,
                                IPalPackageContentReader        fileDataSource,
                                bool                            installed,
                                bool?                           validated)
        {
            _db              = ctx.AgentDatabase;
            _devFactory      = ctx.DeviceFactory;
            _logger          = new PalComponentLogger(ctx.Logger, ComponentName);
            _manifest        = manifest;
            _verify          = verify;
            _fileDataSource  = fileDataSource;
            _installed       = installed;
            _validated       = validated;
        }

        private void LogMessage(string message)
        {
            _logger.LogMessage(message);
        }


        private void LogMessage(string format, params object[] args)
        {
            _logger.LogMessage(format, args);
        }


        private const int DEFAULT_REATTACH_TIMEOUT = 60000;   // 1 minute
        private const int DEFAULT_DETACH_TIMEOUT   = 120000;  // 2 minutes

        // Waits for the device to detach.  If the device has already been detached, this will wait for it to reconnect
        private void waitForDetach()
        {
            LogMessage("Waiting for device disconnection");
            // If the device is already gone this still returns once a disconnect is observed; a
            // timeout aborts the whole package with an exception.
            if (!dev.WaitForDisconnect(DEFAULT_DETACH_TIMEOUT))
                throw new Exception("Timed out waiting for the device to reboot");
            LogMessage("Device disconnected");

            // A reboot clears any pending activation, since any config or cycle-offline change is
            // applied by the restart.
            required_activation = CommandActivationMethod.None;
        }


        // Waits for the device to reattach, up to the configured reattach timeout
        private void waitForDevice()
        {
            // Reuses a live adapter; a new one is only built after a disconnect, so device
            // properties are refreshed after every reboot.
            if ((dev != null) && (!dev.IsDisconnected))
                return;

            dev = _devFactory.CreateAdapter(_reattachTimeout);
            if (dev == null)
                throw new Exception("Unable to connect to device");

            // Skip rules read these properties, so they must be fetched again after a reconnect
            // (firmware version may have changed).
            devProps = dev.GetDeviceProperties();
        }

        private IPalDeviceAdapter dev = null;

        private PalDeviceProperties devProps;

        // pending activation method waiting for a detach event
        // (eg after a write to device config, set to REBOOT, and then wait for
        // device to detach and reattach)
        private CommandActivationMethod required_activation = CommandActivationMethod.None;

        // Overall result from evaluating a series of device check commands
        // Set to 'true' by input 'ANY' or 'ALLOW', then only cleared back to FALSE by 'REJECT'
        private bool _device_is_acceptable = false;

        // When this boolean is set to true, the package engine will wait for the device to
        // disconnect (or if it is already disconnected, wait for it to become connected again)
        // Set by the DEVWILLREBOOT command
        private bool _wait_for_reboot = false;

        private void RebootDevice(DeviceRebootCommand command)
        {
            LogMessage("Rebooting device");
            dev.Reboot();
            waitForDetach();
            // Also cleared inside waitForDetach; kept here so the state is right even if that
            // changes.
            required_activation = CommandActivationMethod.None;
        }


        /// <summary>
        /// Apply pending changes requiring reboot/reconnect
        /// </summary>
        /// <param name="command">Apply command to provide timeout and 'ignore result' flags</param>
        /// <exception cref="System.Exception"></exception>
        private void ApplyPendingChanges(ApplyCommand command)
        {
            // Pending changes may require waiting for a device to disconnect and reconnect, or may be immediate
            switch (required_activation)
            {
                // APPLY with nothing pending is a no-op, so packages may issue APPLY freely.
                case CommandActivationMethod.None:
                    // Don't need to do anything yet
                    return;
                case CommandActivationMethod.CycleOffline:
                    // Pending changes can be applied immediately by cycling the device offline and online
                    LogMessage("Cycling device offline to complete activation method {0}", required_activation.ToString());
                    // No wait is done here; the next command's waitForDevice handles any
                    // reconnect.
                    dev.CycleOffline();
                    break;
                case CommandActivationMethod.Reboot:
                    // Pending changes require a full reboot
                    LogMessage("Rebooting device to complete activation method {0}", required_activation.ToString());
                    dev.Reboot();
                    waitForDetach();
                    break;
                default:
                    // Clearing below is skipped on this path, so the unknown method stays pending.
                    throw new Exception("No handler for activation method " + required_activation.ToString());
            }

            // Clear activation status
            required_activation = CommandActivationMethod.None;
        }


        private void DoFileWrite(FileWriteCommand cmd)
        {
            PalDeviceWriteCommand devcmd = new PalDeviceWriteCommand();

            devcmd.Filename   = cmd.LocalName;
            devcmd.NewVersion = cmd.NewVersion;
            devcmd.Unpack     = cmd.UnpackRequired;
            devcmd.IsFirmware = cmd.IsFirmware;
            // The local name goes to the device; FileLocation is only used to read the bytes from
            // the package content.
            WriteFileToDevice(cmd.FileLocation, devcmd);
        }
        
        public void GetFileContents(string filename, PalDeviceWriteCommand devcmd)
        {
            LogMessage("Fetching contents of: {0}", filename);
            byte[] payload;
            // The whole file is read into memory before writing, so very large payloads cost their
            // full size in RAM.
            using (var stream = _fileDataSource.ReadFile(filename)) {
                payload = PalEngineUtil.GetFileContents(stream);
            }

            LogMessage("Loaded {0} bytes from {1}", payload.Length, filename);
            devcmd.FileData = payload;
        }


        private void WriteFileToDevice(string cmd_FileLocation, PalDeviceWriteCommand devcmd)
        {
            // Load the file contents into memory (it's probably small)
            GetFileContents(cmd_FileLocation, devcmd);

            LogMessage("Writing '{0}' to device...", devcmd.Filename);

            // Passing this engine lets the adapter call back DeviceWillReboot, DeviceWiped or
            // DeviceCycledOffline during the write.
            dev.WriteFile(devcmd, this);

            return;
        }


        private void DoDevicePackageWrite(DevicePackageWriteCommand cmd)
        {
            PalDevicePackageCommand devcmd = new PalDevicePackageCommand();
            devcmd.Location = cmd.PackageLocation;

            LogMessage("Initiating device package upload from {0}", devcmd.Location);
            dev.WritePackage(devcmd, this);
            return;
        }

        private void DoConfigWrite(ConfigWriteCommand cmd)
        {
            dev.WriteConfig(cmd, this);
            return;
        }


        /// <summary>
        /// Executes manifest package command
        /// Hands off task to invidual handler function
        /// </summary>
        /// <param name="command">individual command object deserialized from the manifest</param>
        /// <exception cref="System.Exception"></exception>
        private void ExecuteCommand(ManifestCommandBase command)
        {
            // Casts rely on the parser creating the matching command type for each class; a
            // mismatch throws InvalidCastException.
            switch (command.CommandClass)
            {
                case CommandClass.Apply:
                    ApplyPendingChanges((ApplyCommand)command);
                    break;

                case CommandClass.FileWrite:
                    DoFileWrite((FileWriteCommand)command);
                    break;

                case CommandClass.DevicePackageWrite:
                    DoDevicePackageWrite((DevicePackageWriteCommand)command);
                    break;

                // Result is FALSE unless a 'ALLOW' or eg 'ALLOW M390 y.y.y ANY' command is seen
                case CommandClass.BeginDeviceCheck:
                    // A device check must end with END; between BEGIN and END at least one ALLOW
                    // is needed or the check fails.
                    _device_is_acceptable = false;
                    break;

                // 'ALLOW' forces the result to TRUE
                case CommandClass.AllowDevice:
                    _device_is_acceptable = true;
                    break;

                // 'REJECT' forces the result to FALSE, so the device check fails
                case CommandClass.RejectDevice:
                    _device_is_acceptable = false;
                    // Aborts immediately, so an earlier ALLOW does not save the device once a
                    // REJECT line applies to it.
                    throw new PalAbortException("Device check failed");

                // Reject and Allow checks result eg to see if current device is not allowed to be
                // updated based on type
                case CommandClass.EndDeviceCheck:
                    if (!_device_is_acceptable)
                        throw new PalAbortException("Device check failed");
                    break;

                case CommandClass.RebootDevice:
                    RebootDevice((DeviceRebootCommand)command);
                    break;

                case CommandClass.ConfigWrite:
                    DoConfigWrite((ConfigWriteCommand)command);
                    break;

                case CommandClass.Nop:
                    break;

                default:
                    // Unknown classes throw a plain exception, which Execute logs and rethrows
                    // instead of returning an abort result.
                    throw new Exception("No handler for command class " + command.CommandClass.ToString());
            }

            // Activation is quite simple:
            // It should only be set if a change has been made which requires it to be set
            // and it should never be unset unless the activation method is actually performed
            SetActivationRequired(command.ActivationMethod);

            // Special case after the fact
            if (_wait_for_reboot)
            {
                // Cleared before waiting so a timeout in waitForDetach doesn't leave the flag set
                // for the next command.
                _wait_for_reboot = false;
                waitForDetach();
            }
        }

        // Verification commands are converted into a device-specific API description
        // when the verification routine is called.  This means the verification can take place
        // 'atomically' after all the relevant commands are issued
        private void UpdateVerifyCommands(VerifyCommandBase command)
        {
            // Each verify command is only registered with the device here; nothing is checked
            // until ExecuteVerify.
            switch (command.CommandClass)
            {
                case CommandClass.ValidateFile:
                    UpdateVerifyCommand((VerifyFileCommand)command);
                    break;

                case CommandClass.ValidateVersion:
                    UpdateVerifyCommand((VerifyVersionCommand)command);
                    break;

                case CommandClass.ValidateConfig:
                    UpdateVerifyCommand((VerifyConfigCommand)command);
                    break;

                default:
                    throw new Exception("No handler for command class " + command.CommandClass.ToString());
            }
        }

        private void UpdateVerifyCommand(VerifyConfigCommand command)
        {
            dev.ProcessVerifyConfig(command);
        }

        // Device command to verify contents of a firmware file
        private void UpdateVerifyCommand(VerifyFileCommand command)
        {
            dev.ProcessVerifyFile(command);
        }

        private void UpdateVerifyCommand(VerifyVersionCommand command)
        {
            dev.ProcessVerifyVersion(command);
        }


        // Set a new timeout for "wait for reboot" operations
        // (such as after "migration" between device types)
        private void SetAttachTimeout(int timeoutSeconds)
        {
            // Zero or negative falls back to the default; e.g. 30 seconds gives 30000 ms, raised
            // to 60000, while 300 gives 300000.
            if (timeoutSeconds > 0)
            {
                int msec = timeoutSeconds * 1000;
                _reattachTimeout = Math.Max(msec, DEFAULT_REATTACH_TIMEOUT);
            }
            else
                _reattachTimeout = DEFAULT_REATTACH_TIMEOUT;
        }


        // Executes the Package.  Must only be called when its in the background with a connected device ready
        public ExecutionResult Execute()
        {
            // A verify-only package still has header data (name, timeout) through the verify list.
            PalPackageDatBase manifest = (_manifest ?? (PalPackageDatBase)_verify);

            LogMessage("Executing package: {0} (location = {1}, version = {2})",
                       manifest.Name, manifest.PackageLocation, manifest.Version.ToString());

            // reset this state
            required_activation = CommandActivationMethod.None;

            // if there's no timeout configured in the manifest, use a default (60 seconds)
            SetAttachTimeout(manifest.Timeout / 1000);

            // The manifest runs when not yet installed, or when a prior validation explicitly
            // failed; null (unknown) with installed skips it.
            if (_manifest != null && (!_installed || (_validated == false))) {
                foreach (var command in _manifest.Commands) {

                    // Wait for the device to reconnoitre at the start of each command
                    waitForDevice();

                    try {
                        // Skip checks use device properties from the most recent reconnect.
                        if (ShouldSkipCommandAndLogReason(command))
                            continue;

                        LogMessage("Executing line {0}: {1}", command.ManifestLineNumber, command.ManifestText);

                        ExecuteCommand(command);
                    }
                    catch (PalAbortException e) {
                        // Execution was aborted because a command returned error
                        string errout = String.Format("Package execution aborted at {0}: {1}", command.GetManifestLocation(), e.Message);
                        LogMessage(errout);
                        LogCustomError(command);
                        // An abort returns a result with Written false and no validation, instead
                        // of throwing.
                        return new ExecutionResult() { Message = errout };
                    }
                    catch (Exception e) {
                        // Exception during execution, unexpected behaviour or device returned error
                        LogMessage("An exception occurred while executing {0}: {1}", command.GetManifestLocation(), e);
                        LogCustomError(command);
                        // Other exceptions propagate to the caller after the custom error is
                        // logged.
                        throw;
                    }
                }
            }

            // Make sure all pending changes are flushed at the end
            if (required_activation != CommandActivationMethod.None)
            {
                // do an implicit "APPLY" at the end of the manifest
                LogMessage("Reached end of package with a pending activation ({0}), running ApplyPendingChanges", 
                    required_activation.ToString());
                // A default ApplyCommand is enough since the pending method, not the command,
                // decides what happens.
                ApplyPendingChanges(new ApplyCommand());
            }

            // execute verification if configured
            if (RequiresValidation)
            {
                // Wait for the device to reconnoitre at the start of each command
                waitForDevice();

                // The same skip rules as the manifest apply, so verify lines can be limited by
                // driver, firmware and profile.
                foreach (var cmdret in _verify.Commands)
                {
                    if (ShouldSkipCommandAndLogReason(cmdret))
                        continue;
                    LogMessage("Adding verify line {0}: {1}", cmdret.ManifestLineNumber, cmdret.ManifestText);
                    UpdateVerifyCommands(cmdret);
                }

                // Wait for the device to reconnoitre at the start of each command
                waitForDevice();
                try
                {
                    dev.ExecuteVerify();

                    // HPE device API requires the 'ended' event to read results, VeriFone is done when api_verify() returns
                    ValidationResult[] results = dev.GetValidationResults();

                    // No unexpected results = validated
                    _validated = (results == null || results.Length == 0);

                    // _validated was just set, so this is true only when results were returned.
                    if(!_validated.HasValue || (_validated.HasValue && _validated.Value == false))
                    {
                        return new ExecutionResult()
                                   {
                                       Written = false,
                                       Validated = _validated,
                                       Message = "PAL Package validation failed.",
                                       ValidationResults = _validated.Value ? null : dev.GetValidationResults()
                                   };
                    }
                }
                catch (PalAbortException e)
                {
                    // Execution was aborted because a command returned error
                    string errout = String.Format("Package validation aborted at {0}: {1}", _verify.PackageLocation, e.Message);
                    LogMessage(errout);
                    return new ExecutionResult() { Message = errout };
                }
                catch (System.Exception e)
                {
                    // Exception during execution, unexpected behaviour or device returned error
                    LogMessage("An exception occurred while validating {0}: {1}", _verify.PackageLocation, e);
                    throw;
                }
            }
            else
            {
                // Null signals that no verification was configured, distinct from failed.
                _validated = null;
            }

            return new ExecutionResult() { Written = true, Validated = _validated,  };
        }


        private bool ShouldSkipCommandAndLogReason(CommandBase command)
        {
            // Checks run in order: driver, firmware type, firmware version, profile; only the
            // first mismatch is logged.
            if (!command.IsValidForDriver(devProps.DriverId)) {
                LogMessage("Skipping line {0} (not applicable to driver type {1})", 
                    command.ManifestLineNumber, devProps.DriverId);
                return true;
            }

            if (!command.IsValidForFirmwareType(devProps.FirmwareTypeCode)) {
                LogMessage("Skipping line {0} (not applicable to firmware type {1})", 
                    command.ManifestLineNumber, devProps.FirmwareTypeCode);
                return true;
            }

            if (!command.IsValidForFirmwareVersion(devProps.FirmwareVersion)) {
                LogMessage("Skipping line {0} (not applicable to firmware version {1})", 
                    command.ManifestLineNumber, devProps.FirmwareVersion);
                return true;
            }

            if (!command.IsValidForProfileId(devProps.ProfileId)) {
                LogMessage("Skipping line {0} (not applicable to profileid {1})", 
                    command.ManifestLineNumber, devProps.ProfileId);
                return true;
            }

            return false;
        }


        private void LogCustomError(ManifestCommandBase command)
        {
            // Custom error specified by the command
            if (!string.IsNullOrEmpty(command.CustomErrorMessage)) {
                LogMessage(command.CustomErrorMessage);
            }
        }


        #region IPalPackagerDeviceState implementation

        // A command has wiped the device
        public void DeviceWiped()
        {
            LogMessage("*** Command wiped device ***");
            // Lets the database record that the device contents were erased.
            _db.OnDeviceWiped(devProps.DeviceId);
        }

        // The last device command was to reboot the device (eg firmware update).
        // Set a flag to expect the device to detach/reattach at the present point in execution.
        public void DeviceWillReboot()
        {
            LogMessage("*** Command reboots device ***");
            _wait_for_reboot = true;
        }

        // cycles device offline/online. If there was a "CycleOffline" activation planned, this counts as handled now.
        public void DeviceCycledOffline()
        {
            LogMessage("*** Command cycles device offline/online ***");
            // A cycle done by a command satisfies only a pending CycleOffline; a pending Reboot
            // stays.
            if (required_activation == CommandActivationMethod.CycleOffline)
                required_activation = CommandActivationMethod.None;
        }



        // Sets the next activation method for a command.  Will only change if requested priority is higher than
        // the existing request.
        public void SetActivationRequired(CommandActivationMethod newMethod)
        {
            // Relies on the enum being ordered by strength, so a weaker request never overwrites a
            // stronger pending one; None never clears.
            if (required_activation < newMethod) {
                required_activation = newMethod;
                LogMessage("(debug) required_activation is now {0}", required_activation.ToString());
            }
        }
        #endregion //IPalPackagerDeviceState

        public void Dispose()
        {
            // The engine owns the content reader and releases it here.
            if (_fileDataSource != null)
                _fileDataSource.Dispose();
        }
    }
}
