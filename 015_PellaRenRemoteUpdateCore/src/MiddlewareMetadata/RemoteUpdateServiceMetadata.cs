using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using PellaRen.Common;
using PellaRen.Common.Configuration;
using PellaRen.Common.Services;
using PellaRen.RemoteUpdateCore.Commands;
using PellaRen.RemoteUpdateCore.Jobs;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
  /// <summary>
  /// defines the metadata to use for checking middleware information
  /// </summary>
  public class RemoteUpdateServiceMetadata : AServiceBasedMiddleware
  {
    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="serviceInfo"></param>
    public RemoteUpdateServiceMetadata(IServiceInfo serviceInfo) : base(serviceInfo)
    {

    }

    /// <summary>
    /// Identifier for RUS
    /// </summary>
    public override Guid Identifier => CommandParser.Rus;

    /// <summary>
    /// FriendlyName for RUS
    /// </summary>
    public override string FriendlyName => "FPRemoteUpdateSvc";

    /// <summary>
    /// Default service executable path
    /// </summary>
    public override string DefaultServiceExePath => "%PROGRAMFILES(X86)%\\PellaRen\\Remote Update Service\\RemoteUpdateService.exe";

    /// <summary>
    /// Service for RUS
    /// </summary>
    public override IReadOnlyList<string> ServiceNames => new[] { "FPRemoteUpdateSvc" };

    /// <summary>
    /// Event log sources for RUS
    /// </summary>
    public override IReadOnlyList<string> DefaultEventLogSourceNames => new[] { "FPRemoteUpdateSvc" };

    /// <summary>
    /// Default log directory for RUS
    /// </summary>
    public override string DefaultLogDirectory => "%PROGRAMDATA%\\PellaRen\\RemoteUpdateService\\log";

    /// <summary>
    /// Default log appsetting key
    /// </summary>
    public override string LogDirectoryAppSettingKey => "logFileName";

    /// <summary>
    /// Default LogFileName for RUS
    /// </summary>
    public override string DefaultLogFileName => "Rus";

    /// <summary>
    /// Get the log directories
    /// </summary>
    /// <param name="appSettings"></param>
    /// <returns></returns>
    protected override IReadOnlyList<LogDirectoryInfo> GetLogDirectories(KeyValueConfigurationCollection appSettings)
    {
      //Get the log root for RUS
      var dataRoot = Environment.ExpandEnvironmentVariables(appSettings.GetRequiredStringSetting("DataDirectoryPath", "%PROGRAMDATA%\\PellaRen\\RemoteUpdateService"));
      // A relative LogDirectory such as the default "log" is joined under dataRoot; an absolute
      // value replaces the data root entirely because of how Path.Combine works.
      var logDir = Environment.ExpandEnvironmentVariables(appSettings.GetRequiredStringSetting("LogDirectory", "log"));
      // Only files matching the "Rus" log name pattern are collected, not DefaultLogFileName or
      // the logFileName setting.
      return new[] { new LogDirectoryInfo { LogDirectoryRoot = Path.Combine(dataRoot, logDir), 
        LogFilePatterns = new [] {RegexUtil.RegexForLogFilename("Rus")} } };

    }

    /// <summary>
    /// Create the RUS identifier
    /// </summary>
    /// <returns></returns>
    public override IMiddlewareMetadata CreateNew() => new RemoteUpdateServiceMetadata(ServiceInfo);
  }
}
