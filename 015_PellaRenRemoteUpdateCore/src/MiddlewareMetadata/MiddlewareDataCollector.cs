/*
 * Gathers diagnostic data for a set of middleware targets and writes it through an IBlobHandler.
 * Collect first adds the extra components that each requested target's handler declares, then
 * builds a metadata handler for every target and hands it to CollectMiddlewareData. That method
 * runs each requested category in a fixed order: configs, logs, event logs, PAL files, PAL
 * database, then the log file list, checking the cancellation token between categories.
 * WriteLogEntry sends every progress message both to the local ILogger and to a per-middleware
 * "_CommandLog.log" in the blob store. A failure on one target is logged, and the loop moves on to
 * the next target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using PellaRen.Common;
using PellaRen.Common.Logging;
using PellaRen.Common.Logging.EventLog;
using PellaRen.Common.PersistedData;
using PellaRen.Common.Services;
using PellaRen.Common.Storage;
using PellaRen.RemoteUpdateCore.Jobs;
using PellaRen.RemoteUpdateCore.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
  /// <summary>
  /// Class to handle middleware log retrieval and collection
  /// </summary>
  public class MiddlewareDataCollector
  {

    /// <summary>
    /// Constructor for middleware data collector
    /// </summary>
    /// <param name="parameters"></param>
    /// <param name="blobHandler"></param>
    /// <param name="serviceInfo"></param>
    /// <param name="logger"></param>
    /// <param name="eventLogHandler"></param>
    /// <param name="persistedDataFactory"></param>
    /// <param name="tokenSource"></param>
    public MiddlewareDataCollector(GetMiddlewareLogFilesCommandParameters parameters, IBlobHandler blobHandler, 
      IServiceInfo serviceInfo, ILogger logger, IEventLogHandler eventLogHandler, IPersistedDataFactory<PersistedDataTypes> persistedDataFactory, 
      CancellationToken tokenSource)
    {
      // The constructor only stores its dependencies. Nothing is read or touched until Collect
      // runs, and the same parameters apply to every target.
      _parameters = parameters;
      _eventLogHandler = eventLogHandler;
      _blobHandler = blobHandler;
      _serviceInfo = serviceInfo;
      _logger = logger;
      _persistedDataFactory = persistedDataFactory;
      _tokenSource = tokenSource;
    }

    /// <summary>
    /// Collect the middleware data
    /// </summary>
    public void Collect()
    {

      // Make a list for our targets
      var middlewareTargets = new List<Middleware>(_parameters.Targets);

      //Add all extra middleware
      middlewareTargets.AddRange(GetExtraMiddlewareTargets(middlewareTargets));

      // Extras come after the requested targets, so they are processed last. For example, targets
      // [A] whose handler lists extras [B, A] become [A, B].
      foreach (var middleware in middlewareTargets)
      {
        // Each target has its own try block. Any exception, including the one thrown by a
        // cancellation check, is caught below, and the loop continues to the next target, which
        // checks the token again first.
        try
        {
          JobHelpers.CheckCancelAndThrow(_tokenSource);

          _logger.LogDebug($"Building middleware handler for {middleware}");

          // A new MartinConfiguration is built for every target from the MartinData store, or from
          // null when no factory was given. Only the Martin and PATPlugin handlers use it.
          var martinConfig = new MartinConfiguration(_persistedDataFactory?.GetPersistedDataStore(PersistedDataTypes.MartinData));

          // An enum value with no case in GetMetadataHandler yields null here. The FriendlyName
          // access on the next statement then throws, and the catch below reports it.
          var middlewareIdentifier = GetMetadataHandler(middleware, _serviceInfo, martinConfig);

          WriteLogEntry(_logger, _blobHandler,
            LogLevel.Debug, middlewareIdentifier.FriendlyName, $"Collecting middleware data for {middleware}");

          CollectMiddlewareData(middlewareIdentifier);
        }

        catch (Exception e)
        {
          // This error goes only to the local logger, not to the blob command log, because the
          // handler and its FriendlyName may not exist at this point.
          _logger.LogError($"Error collecting data for {middleware}: {e}");
        }
      }
    }

    /// <summary>
    /// Get the metadata handler for the middleware
    /// </summary>
    /// <param name="application"></param>
    /// <param name="serviceInfo"></param>
    /// <param name="martinConfig"></param>
    /// <returns></returns>
    public static IMiddlewareMetadata GetMetadataHandler(Middleware application, IServiceInfo serviceInfo, MartinConfiguration martinConfig)
    {
      // Each call builds a new handler instance. Callers that only query static facts, such as
      // SupportsPal or ExtraMiddlewareComponents, pass null for serviceInfo and martinConfig.
      switch (application)
      {
        case Middleware.Susanna:
          return new FccClientServiceMetadata(serviceInfo);
        case Middleware.Figaro:
          return new FccServerServiceMetadata(serviceInfo);
        case Middleware.RemoteUpdateService:
          return new RemoteUpdateServiceMetadata(serviceInfo);
        case Middleware.Antonio:
          return new AntonioPatServiceMetadata(serviceInfo);
        case Middleware.Crowley:
          return new CrowleyMetadata(serviceInfo);
        case Middleware.OperaFigaro:
          return new FccOperaFigaroMetadata(serviceInfo);
        case Middleware.Kirby:
          return new KirbyMetadata(serviceInfo);
        case Middleware.Martin:
          return new MartinMetadata(serviceInfo, martinConfig);
        case Middleware.PATPlugin:
          return new PATPluginMetadata(serviceInfo, martinConfig);
        default:
          return null;
      }
    }

    /// <summary>
    /// Get the middleware that supports PAL
    /// </summary>
    public static Middleware[] GetPalCapableMiddleware()
    {
      // Collects, in the order Enum.GetValues returns them, every Middleware value that has a
      // handler reporting SupportsPal.
      var configurableSvcs = new List<Middleware>();
      foreach (Middleware middleware in Enum.GetValues(typeof(Middleware)))
      {
        // The handler is built with null service info and null configuration, so SupportsPal has
        // to be answerable without them for this query to work.
        var middlewareMetadata = GetMetadataHandler(middleware, null, null);
        if (middlewareMetadata != null && middlewareMetadata.SupportsPal)
        {
          configurableSvcs.Add(middleware);
        }
      }

      return configurableSvcs.ToArray();
    }

    /// <summary>
    /// Get the extra middleware components that are not already targeted
    /// </summary>
    /// <param name="existingTargets"></param>
    /// <returns></returns>
    private List<Middleware> GetExtraMiddlewareTargets(List<Middleware> existingTargets)
    {
      // Holds only new extras. Values already in the target list, or already added from an earlier
      // target, are skipped so nothing is collected twice.
      var tempTargets = new List<Middleware>();

      foreach (var existingIdentifier in existingTargets)
      {
        // A target without a handler case has no extras; it is reported later by the per-target
        // catch in Collect.
        var middlewareMetadata = GetMetadataHandler(existingIdentifier, null, null);
        if (middlewareMetadata != null && middlewareMetadata.ExtraMiddlewareComponents != null)
        {
          // Expansion goes only one level deep. Extras declared by the extras themselves are not
          // looked up, because only existingTargets is iterated.
          foreach (var extraIdentifier in middlewareMetadata.ExtraMiddlewareComponents)
          {
            if (!tempTargets.Contains(extraIdentifier) && !existingTargets.Contains(extraIdentifier))
            {
              tempTargets.Add(extraIdentifier);
            }
          }
        }
      }

      return tempTargets;
    }

    /// <summary>
    /// Collect the middleware data
    /// </summary>
    /// <param name="middlewareMetadata"></param>
    private void CollectMiddlewareData(IMiddlewareMetadata middlewareMetadata)
    {

      // The categories below run in this fixed order. Each one runs only when its parameter flag
      // is set, and the two PAL steps also need the handler to support PAL.
      WriteLogEntry(_logger, _blobHandler, LogLevel.Information, middlewareMetadata.FriendlyName,
        $"Collecting data for {middlewareMetadata.FriendlyName}");

      // Cancellation is checked between categories, so a cancel takes effect at the next boundary.
      // Config and log collection also check the token per file or directory, and the event log
      // export receives the token.
      JobHelpers.CheckCancelAndThrow(_tokenSource);

      //Get the application configuration files if requested
      if (_parameters.IncludeAppConfigFiles)
      {
        CollectAppConfigs(_logger, _blobHandler, middlewareMetadata, _tokenSource, _parameters.StartDate, _parameters.EndDate,
          _parameters.DefaultDateRange);
      }

      JobHelpers.CheckCancelAndThrow(_tokenSource);
      if (_parameters.IncludeApplicationLogs)
      {
        CollectLogs(_logger, _blobHandler, middlewareMetadata, _tokenSource, _parameters.Wildcards,
          _parameters.StartDate, _parameters.EndDate);
      }

      JobHelpers.CheckCancelAndThrow(_tokenSource);

      // Retrieve application event logs if requested.
      if (_parameters.IncludeEventLogs)
      {
        CollectEventLogs(_logger, _blobHandler, middlewareMetadata, _tokenSource, _eventLogHandler,
          _parameters.StartDate, _parameters.EndDate);
      }

      JobHelpers.CheckCancelAndThrow(_tokenSource);

      //PAL Configuration
      if (_parameters.IncludePalConfiguration && middlewareMetadata.SupportsPal)
      {
        CollectPalFiles(_logger, _blobHandler, middlewareMetadata);
      }

      JobHelpers.CheckCancelAndThrow(_tokenSource);

      // Retrieve the PAL database as JSON if requested
      if (_parameters.IncludePalDatabase && middlewareMetadata.SupportsPal)
      {
        // This call passes the same factory that Collect received.
        CollectPalDatabaseFiles(_logger, _blobHandler, middlewareMetadata, _persistedDataFactory);
      }

      JobHelpers.CheckCancelAndThrow(_tokenSource);

      // Retrieve log file list
      if (_parameters.IncludeLogFileList)
      {
        CollectLogFileList(_logger, _blobHandler, middlewareMetadata);
      }
    }

    #region Collection Methods (Mostly Static)

    //Collect the application configuration
    internal static void CollectAppConfigs(ILogger logger, IBlobHandler blobHandler, IMiddlewareMetadata middlewareMetadata, 
      CancellationToken cancelToken, DateTime startDate, DateTime endDate, bool defaultDateRange)
    {
      // The main config file is copied into a folder named after the FriendlyName. TryCopyFile
      // logs and skips it if the path is empty or the file is missing.
      WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
        "Retrieving configuration file for " + middlewareMetadata.FriendlyName);
      TryCopyFile(logger, blobHandler, middlewareMetadata.ConfigFilePath, middlewareMetadata.FriendlyName,
        middlewareMetadata.FriendlyName);

      WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
        "Retrieving additional configuration files for " + middlewareMetadata.FriendlyName);
      foreach (var extraConfigPath in middlewareMetadata.ExtraFiles)
      {
        // Each ExtraFiles entry is a path pattern that can expand to several files. They all go to
        // the same FriendlyName folder.
        var additionalConfigs = FileSystemHelper.CollectFilesWithPattern(extraConfigPath);
        foreach (var additionalConfig in additionalConfigs)
        {
          JobHelpers.CheckCancelAndThrow(cancelToken);
          TryCopyFile(logger, blobHandler, additionalConfig, middlewareMetadata.FriendlyName,
             middlewareMetadata.FriendlyName);
        }
      }

      //Grab all of the backup configuration files as well.
      WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
        "Retrieving backup configuration files for " + middlewareMetadata.FriendlyName);

      var configFileInfo = new FileInfo(middlewareMetadata.ConfigFilePath);
      // Backups are expected to sit beside the config file as "<name>.<stamp>.backup". For
      // example, "app.config" gives the pattern "app.config.*.backup".
      var backupPattern = configFileInfo.Name + ".*.backup";
      // Stays empty when the directory is missing, so the final TryCopyFiles call copies nothing.
      var backupParams = new string[0];

      //With default dates take the two newest backups, otherwise take the backups within the dates
      if (!Directory.Exists(configFileInfo.DirectoryName))
      {
        WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
          middlewareMetadata.FriendlyName + $" configuration directory does not exist: {configFileInfo.DirectoryName}");
      }
      else if (defaultDateRange)
      {
        WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
          "Default dates identified, retrieving last two backup configs for: " + middlewareMetadata.FriendlyName);

        // This branch ignores startDate and endDate and keeps at most the two newest backups.
        backupParams = Directory.GetFiles(configFileInfo.DirectoryName, backupPattern, SearchOption.TopDirectoryOnly);

        if (backupParams.Length > 2)
        {
          // Ordering is by the full path string. Because every match shares the same prefix, the
          // stamp decides the order, and yyyy-MM-dd_HH-mm-ss-fff sorts in time order, so
          // descending order puts the newest first.
          backupParams = backupParams
              .OrderByDescending(f => f)
              .Take(2)
              .ToArray();
        }
      }
      else
      {
        // Sorting ascending means that once one backup lies past endDate, all later ones do too.
        // That is what allows the break below to end the loop.
        backupParams = Directory.GetFiles(configFileInfo.DirectoryName,
             backupPattern, SearchOption.TopDirectoryOnly).OrderBy(f => f).ToArray();

        var tempList = new List<string>(backupParams.Length);
        foreach (var configName in backupParams)
        {
          // The whole path is split, but only the last segments matter. For example,
          // "C:\Svc\app.config.2020-01-02_03-04-05-006.backup" ends with the segments
          // "2020-01-02_03-04-05-006" and "backup", so index Length-2 holds the stamp.
          var splitList = configName.Split('.');
          if (splitList.Length > 2)
          {
            // Files whose stamp does not parse in exactly this format, or that are older than
            // startDate, are silently left out.
            if (DateTime.TryParseExact(splitList[splitList.Length - 2], @"yyyy-MM-dd_HH-mm-ss-fff",
                  CultureInfo.InvariantCulture, DateTimeStyles.None,
                  out var resultDate) && resultDate >= startDate)
            {
              if (resultDate > endDate)
              {
                // A stamp after endDate ends the loop. Everything after it in ascending order is
                // newer still.
                break;
              }
              tempList.Add(configName);
            }
          }
        }
        backupParams = tempList.ToArray();
      }

      // The backups come from the top directory only, so after the root is stripped nothing
      // remains of their path. They land directly in the FriendlyName folder, next to the main
      // config.
      TryCopyFiles(logger, blobHandler, configFileInfo.DirectoryName, middlewareMetadata.FriendlyName, backupParams,
        middlewareMetadata.FriendlyName);

    }

    //Collect the application logs
    internal static void CollectLogs(ILogger logger, IBlobHandler blobHandler,
    IMiddlewareMetadata middlewareMetadata, CancellationToken cancelToken, string[] wildcards, DateTime startDate, DateTime endDate)
    {
      WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
        "Retrieving application logs for " + middlewareMetadata.FriendlyName);

      //Get the logs for the application
      foreach (var logDirectory in middlewareMetadata.LogDirectories)
      {
        JobHelpers.CheckCancelAndThrow(cancelToken);
        if (Directory.Exists(logDirectory.LogDirectoryRoot))
        {
          // Wildcards from the command, when present, replace the handler's own patterns for every
          // log directory. They are converted to regex patterns first.
          var logParams = wildcards != null && wildcards.Length > 0
              ? RegexUtil.WildcardToRegex(wildcards)
              : logDirectory.LogFilePatterns;

          // Files are searched recursively under the log root and filtered by the requested date
          // range.
          var files = FileSystemHelper.CollectFilesInRange(startDate, endDate, logDirectory.LogDirectoryRoot, 
            logParams, SearchOption.AllDirectories);

          // Files go under "<FriendlyName>\LogFiles", or into a named subfolder of it when the
          // directory entry gives one. This keeps several log roots of one middleware apart.
          var logRoot = middlewareMetadata.FriendlyName + "\\LogFiles";

          if (!string.IsNullOrEmpty(logDirectory.CollectionSubfolderName))
          {
            logRoot = Path.Combine(logRoot, logDirectory.CollectionSubfolderName);
          }

          // TryCopyFiles keeps each file's path relative to LogDirectoryRoot. For example, root
          // "C:\Logs" and file "C:\Logs\old\a.log" end up as "<FriendlyName>\LogFiles\old\a.log".
          TryCopyFiles(logger, blobHandler, logDirectory.LogDirectoryRoot, middlewareMetadata.FriendlyName, files, logRoot);
        }
        else
        {
          // A missing log directory is treated as normal. It is logged at Debug level and the next
          // directory is tried.
          WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
             middlewareMetadata.FriendlyName + $" log directory does not exist: {logDirectory.LogDirectoryRoot}");
        }
      }
    }

    //Collect the event logs
    internal static void CollectEventLogs(ILogger logger, IBlobHandler blobHandler,
    IMiddlewareMetadata middlewareMetadata, CancellationToken cancelToken, IEventLogHandler eventLogHandler, DateTime startDate, DateTime endDate)
    {
      WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
        "Retrieving event logs for " + middlewareMetadata.FriendlyName);
      // The export is limited to the handler's event log source names and the date range. All
      // matching entries end up in one EventLogs.json per middleware.
      var eventLogsJson = EventLogHelper.GetEventLogsAsJson(eventLogHandler, startDate, endDate, cancelToken,
        middlewareMetadata.EventLogSourceNames);
      blobHandler.WriteAllText(middlewareMetadata.FriendlyName + "\\EventLogs.json", eventLogsJson);
    }

    //Collect the pal files
    internal static void CollectPalFiles(ILogger logger, IBlobHandler blobHandler,
      IMiddlewareMetadata middlewareMetadata)
    {
      // PalProfileLocation is a file path, but only its parent directory is used here. That
      // directory is what gets listed and filtered.
      var palFileInfo = new FileInfo(middlewareMetadata.PalProfileLocation);
      if (palFileInfo.Directory.Exists)
      {
        WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
          "Retrieving PAL configuration for " + middlewareMetadata.FriendlyName);
        //list all files for the pal folder first, then get the contents of the profile
        var palFiles = Directory.GetFiles(palFileInfo.Directory.FullName, "*", SearchOption.AllDirectories);

        var palRoot = middlewareMetadata.FriendlyName + "\\pal";
        // Both the snapshot and the copied files live under "<FriendlyName>\pal".
        var palSnapshot = Path.Combine(palRoot, "PalFolderSnapshot.txt");
        blobHandler.WriteAllLines(palSnapshot, palFiles);
        WriteLogEntry(logger, blobHandler, LogLevel.Debug,
          middlewareMetadata.FriendlyName,
          $"Created a snapshot of {middlewareMetadata.FriendlyName} PAL folder {palSnapshot}");

        //Found the PAL configuration at this point
        var palConfigFiles = Directory.GetFiles(palFileInfo.Directory.FullName,
          middlewareMetadata.PalFilter, SearchOption.TopDirectoryOnly);
        TryCopyFiles(logger, blobHandler, palFileInfo.Directory.FullName, middlewareMetadata.FriendlyName,
           palConfigFiles, palRoot);
      }
      else
      {
        WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
          $"{middlewareMetadata.FriendlyName} PAL directory {middlewareMetadata.PalProfileLocation} does not exist");
      }
    }

    //Collect the pal database files
    internal static void CollectPalDatabaseFiles(ILogger logger, IBlobHandler blobHandler,
      IMiddlewareMetadata middlewareMetadata, IPersistedDataFactory<PersistedDataTypes> persistedDataFactory)
    {
      WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
        "Retrieving PAL database for " + middlewareMetadata.FriendlyName);
      // The PalData store is the same whichever middleware is being collected, so every
      // PAL-capable target gets the same export in its own folder.
      var palData = persistedDataFactory.GetPersistedDataStore(PersistedDataTypes.PalData);
      var palDatabaseJson = palData.ExportAsJson();
      blobHandler.WriteAllText(middlewareMetadata.FriendlyName + "\\palDatabase.json", palDatabaseJson);
    }

    //Collect the log file lists
    internal static void CollectLogFileList(ILogger logger, IBlobHandler blobHandler,
      IMiddlewareMetadata middlewareMetadata)
    {
      WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
        "Retrieving log file list for " + middlewareMetadata.FriendlyName);
      var directories = new List<string>();
      // Roots are de-duplicated so that two log directory entries sharing a root are listed only
      // once.
      foreach (var directory in middlewareMetadata.LogDirectories.Select(d => d.LogDirectoryRoot).Distinct().ToArray())
      {
        if (Directory.Exists(directory))
        {
          directories.Add(directory);
        }
        else
        {
          WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareMetadata.FriendlyName,
             middlewareMetadata.FriendlyName + $" log directory does not exist: {directory}");
        }
      }

      // Get all of the log files recursively
      // by default log folders will be searched recursively
      var allFiles = FileSystemHelper.ListAllFiles(directories.ToArray(), SearchOption.AllDirectories);

      // Record the log file JSON object.
      blobHandler.WriteAllText(middlewareMetadata.FriendlyName + "\\logFileList.json", allFiles);
    }
    #endregion

    #region Helper Methods

    //try to copy a list of files
    private static void TryCopyFiles(ILogger logger, IBlobHandler blobHandler, string sourceRoot,
     string middlewareFriendlyName,
      IEnumerable<string> sourceFiles, string destination)
    {
      // Each file is copied independently. A failure on one is logged inside TryCopyFile and does
      // not stop the rest.
      foreach (var file in sourceFiles)
      {
        var fileInfo = new FileInfo(file);

        // The source root is removed from the file's directory by string replacement, which leaves
        // the subpath below the root, for example "\old". Files directly in the root give an empty
        // string.
        var extraDir = fileInfo.Directory.FullName.Replace(sourceRoot, string.Empty);

        // Leading and trailing separators are trimmed so that Path.Combine treats the subpath as
        // relative. Otherwise a leading separator would discard the destination.
        var copyDestination = Path.Combine(destination,
          extraDir.Trim(Path.DirectorySeparatorChar).Trim(Path.AltDirectorySeparatorChar));

        TryCopyFile(logger, blobHandler, file, middlewareFriendlyName, copyDestination);
      }
    }

    //Try to copy a single file to the blob store
    private static void TryCopyFile(ILogger logger, IBlobHandler blobHandler, string file,
    string middlewareFriendlyName, string destination)
    {
      try
      {
        WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareFriendlyName,
          "Copying file " + file);
        // A null, empty or missing path is not treated as an error. It is logged and skipped,
        // which lets callers pass optional paths without checking them first.
        if (string.IsNullOrEmpty(file) || !File.Exists(file))
        {
          WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareFriendlyName, "File does not exist " + file);
          return;
        }

        // The blob name is the destination folder plus the file's own name. The file's source
        // directory is not kept here; TryCopyFiles supplies any subfolder.
        blobHandler.Copy(file, Path.Combine(destination, new FileInfo(file).Name));
        WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareFriendlyName,
          "Copied " + file + " to " + blobHandler.Name);
      }
      catch (Exception e)
      {
        // Every copy error is swallowed and logged only at Debug level, so collection continues
        // with the next file.
        WriteLogEntry(logger, blobHandler, LogLevel.Debug, middlewareFriendlyName, $"Unable to copy file {file} [{e}]");
      }
    }

    //Write log entries for both the local log and also blob handler logger
    private static void WriteLogEntry(ILogger logger, IBlobHandler blobHandler,
      LogLevel logLevel, string middlewareFriendlyName, string entry)
    {
      // Levels without a case here, such as Trace, write nothing to the local logger. The entry
      // still reaches the blob log below.
      switch (logLevel)
      {
        case LogLevel.Debug:
          logger.LogDebug(entry);
          break;
        case LogLevel.Information:
          logger.LogInformation(entry);
          break;
        case LogLevel.Error:
          logger.LogError(entry);
          break;
        case LogLevel.Warning:
          logger.LogWarning(entry);
          break;
        case LogLevel.Critical:
          logger.LogCritical(entry);
          break;
        case LogLevel.None:
          break;
      }
      //This will ensure the log entries are written as well.
      blobHandler.AppendLine(middlewareFriendlyName + "_CommandLog.log", $"[{DateTime.UtcNow}] {entry}");

    }
    #endregion

    #region Fields
    /// <summary>
    /// Every field is set once in the constructor and shared by all targets that Collect processes.
    /// </summary>
    private readonly GetMiddlewareLogFilesCommandParameters _parameters;
    private readonly IBlobHandler _blobHandler;
    /// <summary>
    /// Despite its name, this holds a CancellationToken and not a source, so this class can observe
    /// cancellation but cannot trigger it.
    /// </summary>
    private readonly CancellationToken _tokenSource;
    private readonly IServiceInfo _serviceInfo;
    private readonly IEventLogHandler _eventLogHandler;
    private readonly ILogger _logger;
    private readonly IPersistedDataFactory<PersistedDataTypes> _persistedDataFactory;
    #endregion
  }
}
