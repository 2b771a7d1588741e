/*
 * Decides which packages of a profile must be pushed to one device, then pushes them in order.
 * PrepareExecute calls LoadProfilePackages. That method opens every entry's package through
 * GenerateVariantCollisionData and drops all but the last of same-named variant packages. It then
 * compares each remaining manifest with the installed version recorded in the agent database. It
 * keeps the packages that need a push or validation, plus up-to-date ones that carry conflicting
 * variants. The kept contexts go to an Executor, whose Execute runs each through a
 * PalPackageEngine, updates the database and raises PackageWritten or PackageNotWritten. Package
 * contexts own their content readers, so whoever holds a collection must dispose it.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace Atlas.PalEngine
{
    public class PalProfileEngine
    {
        public PalProfileEngine(PalExecutionContext ctx)
        {
            _ctx = ctx;
            // Wraps the context's logger, so messages from this engine and from its Executor carry
            // the component name.
            _logger = new PalComponentLogger(ctx.Logger, ComponentName);
        }

        private void LogMessage(string message)
        {
            _logger.LogMessage(message);
        }

        private void LogMessage(string format, params object[] args)
        {
            _logger.LogMessage(format, args);
        }

        private PalExecutionContext _ctx;
        private PalComponentLogger _logger;
        /// <summary>
        /// Read through the context on each access instead of being cached, so the engine uses
        /// whatever database and device factory the context holds at that moment.
        /// </summary>
        private IPalAgentDatabase _db { get { return _ctx.AgentDatabase; } }
        private IPalDeviceAdapterFactory _deviceFactory { get { return _ctx.DeviceFactory; } }

        const string ComponentName = "PalProfileEngine";

        public const string ManifestFilename = "manifest.dat";
        public const string VerificationFileName = "verify.dat";

        /// <summary>
        /// An ordered list of package contexts. Its Dispose releases every member's content reader
        /// but leaves the items in the list, so a caller that keeps using the list must clear it,
        /// as GenerateVariantCollisionData does.
        /// </summary>
        private class PalPackageContextCollection : List<PalProfileEngine.PalPackageContext>, IDisposable
        {
            /// <summary>A package of the profile that could not be opened; the executor reports it as not written.</summary>
            public PackageNotWrittenEventArgs LoadError;

            public void Dispose()
            {
                foreach (PalPackageContext ctx in this)
                {
                     ctx.Dispose();
                }
            }
        }

        /// <summary>
        /// Holds one opened package: its content reader plus the parsed manifest.dat and
        /// verify.dat. Either manifest may be null, but when CreatePalPackageContext builds the
        /// context at least one is set. Disposing the context disposes the reader, so the context
        /// owns it.
        /// </summary>
        private class PalPackageContext : IDisposable
        {
            public IPalPackageContentReader ContentReader;
            public PalPackageDat<ManifestCommandBase> Manifest;
            public PalPackageDat<VerifyCommandBase> ValidationManifest;
            /// <summary>
            /// Stays null until addConflictingVariant first runs; the Executor checks for null
            /// before reporting discarded variants.
            /// </summary>
            public List<PackageResult> ConflictingVariants = null;

            public void addConflictingVariant(PackageResult pr)
            {
                if (ConflictingVariants == null)
                    ConflictingVariants = new List<PackageResult>();
                ConflictingVariants.Add(pr);
            }

            /// <summary>
            /// True only when verify.dat parsed into at least one command; a missing or empty
            /// verify.dat means there is nothing to validate.
            /// </summary>
            public bool RequiresValidation { get { return (ValidationManifest != null) && 
                        (ValidationManifest.Commands != null) && 
                        (ValidationManifest.Commands.Length > 0); } }

            public PalPackageContext(
                    IPalPackageContentReader  contentReader,
                    PalPackageDat<ManifestCommandBase> manifest,
                    PalPackageDat<VerifyCommandBase> validationManifest
                    )
            {
                ContentReader = contentReader;
                Manifest = manifest;
                ValidationManifest = validationManifest;
            }

            public void Dispose()
            {
                if (ContentReader != null)
                    ContentReader.Dispose();
            }
        }

        /// <summary>
        /// Opens the package directory named by the entry and parses whichever of manifest.dat and
        /// verify.dat exist, stamping each with the reader's hash and hash algorithm. Ownership of
        /// the reader passes to the returned context.
        /// </summary>
        private PalPackageContext CreatePalPackageContext(PalProfileManifestEntry entry)
        {
            string palpkgDirectory = entry.PackageDirectoryName;

            IPalPackageContentReader cr = null;
            {
                // Obtained outside the try, so if the factory itself throws there is no reader to
                // release.
                cr = _ctx.PackageContentReaderFactory.GetPackageContentReader(palpkgDirectory);
                try
                {
                    PalPackageDat<ManifestCommandBase> manifest = null;
                    PalPackageDat<VerifyCommandBase> validationManifest = null;

                    // manifest.dat is optional here; a package may carry only verify.dat.
                    if (cr.Exists(ManifestFilename))
                    {
                        using (Stream palpkgManifest = cr.ReadFile(ManifestFilename))
                        using (TextReader manifestReader = new StreamReader(palpkgManifest, Encoding.UTF8))
                        {
                            manifest = PalPackageManifestParser.ParseManifest(palpkgDirectory, manifestReader, _logger.Logger);
                            // The parser may return null, which the check below treats the same as
                            // a missing file.
                            if (manifest != null)
                            {
                                manifest.Hash = cr.GetHash();
                                manifest.HashAlgorithm = cr.GetHashAlgorithm();
                            }
                        }
                    }

                    /* Make sure we found at least one file */
                    {
                        if (cr.Exists(VerificationFileName))
                        {
                            using (Stream palpkgValidation = cr.ReadFile(VerificationFileName))
                            {
                                using (TextReader validationReader = new StreamReader(palpkgValidation, Encoding.UTF8))
                                {
                                    validationManifest = PalPackageManifestParser.ParseVerify(palpkgDirectory, validationReader, _logger.Logger);
                                    if (validationManifest != null)
                                    {
                                        validationManifest.Hash = cr.GetHash();
                                        validationManifest.HashAlgorithm = cr.GetHashAlgorithm();
                                    }
                                }
                            }
                        }

                        // Rejects a package where neither file exists or both parsed to null.
                        // Every returned context therefore has a non-null manifest to fall back
                        // on, which LoadProfilePackages and the Executor rely on when they switch
                        // from Manifest to ValidationManifest.
                        if ((manifest == null) && (validationManifest == null))
                        {
                            throw new Exception("Missing required .dat file");
                        }
                    }

                    return new PalPackageContext(cr, manifest, validationManifest);
                }
                catch
                {
                    // No context has taken ownership of the reader yet, so it is released here
                    // before the exception propagates.
                    if (cr != null)
                        cr.Dispose();
                    throw;
                }
            }
        }

        
        /// <summary>
        /// Generate an error message for packages that have the same name, but different variants.
        /// </summary>
        private void GenerateDuplicateVariantErrorMessage(PalPackageContext pkgctx, PalProfileManifestEntry[] entries, PalPackageContextCollection preopenedContexts, Dictionary<string, List<int>> duplicatePackages)
        {
            // Builds no text. For each earlier same-named variant it attaches a PackageResult to
            // pkgctx, and the Executor reports these through PackageNotWritten once pkgctx has
            // been written.
            PalPackageDatBase curentModifiableManifest = pkgctx.Manifest;
            // Packages known only by their verify.dat take no part in variant collisions.
            if (curentModifiableManifest == null)
            {
                return;
            }

            if (curentModifiableManifest.Variant != null && 
                duplicatePackages.ContainsKey(curentModifiableManifest.Name) &&
                duplicatePackages[curentModifiableManifest.Name].Count > 1)
            {
                // Example: indexes [2, 5, 7] are recorded for the name, so Count is 3 and the loop
                // covers 2 and 5. Entry 7 is the survivor that pkgctx belongs to, because the
                // others are forbidden, so it is not listed against itself.
                int nbrConflictingVariants = duplicatePackages[curentModifiableManifest.Name].Count;
                //First package has to be ignored, so only count the duplicates.
                nbrConflictingVariants--;

                for (int ix = 0; ix<nbrConflictingVariants; ++ix)
                {
                    int packageToBeDeletedIx = duplicatePackages[curentModifiableManifest.Name][ix];
                    // Relies on preopenedContexts[i] matching entries[i]. This holds because
                    // GenerateVariantCollisionData adds exactly one context per entry, in order,
                    // or fails as a whole.
                    PalPackageDatBase variantPackageManifest = preopenedContexts[packageToBeDeletedIx].Manifest;
                    PalPackageDbInfo variantDbInfo = new PalPackageDbInfo
                        (variantPackageManifest.Version, 
                         variantPackageManifest.Variant, 
                         variantPackageManifest.Type);

                    // Hash and hash algorithm are left empty because the discarded package is
                    // never written.
                    PackageResult pkgres = new PackageResult(
                        entries[packageToBeDeletedIx].PackageDirectoryName,
                        variantPackageManifest.Name,
                        "",
                        "",
                        variantDbInfo,
                        null);

                    pkgctx.addConflictingVariant(pkgres);
                }
            }
        }

        /// <summary>
        /// Check package entries for duplicate names, but with different variants.  If they are found, need
        /// to eliminate all but the last one.
        ///
        /// Also, build a dictionary of entries for packages with the same name and different variant (if this
        /// condition exists).  This dictionary relates the name of the package to a list of indexes for packages
        /// that have that name, but different variants.
        /// </summary>
        private bool GenerateVariantCollisionData(PalProfileManifestEntry[] entries, PalPackageContextCollection preopenedContexts, Dictionary<string, List<int>> duplicatePackages, bool[] forbiddenEntries)
        {
            // Opens every entry up front so that all variant collisions are known before any
            // version checks. A failure on any one entry abandons the whole profile.
            for (int i = 0; i < entries.Length; ++i)
            {
                PalPackageContext pkgctx = null;

                try
                {
                    pkgctx = CreatePalPackageContext(entries[i]);
                    if (pkgctx.Manifest != null)
                    {
                        PalPackageDatBase pkgMan = pkgctx.Manifest;

                        // Only packages that declare a Variant are grouped; two same-named
                        // packages without a Variant are not treated as colliding.
                        if (pkgMan.Variant != null)
                        {
                            if (!duplicatePackages.ContainsKey(pkgMan.Name))
                            {
                                duplicatePackages.Add(pkgMan.Name, new List<int>());
                            }

                            // Indexes are added in ascending entry order, so the last index in
                            // each list is the latest entry in the profile.
                            duplicatePackages[pkgMan.Name].Add(i);
                        }
                    }
                    // Added whether or not a manifest.dat exists, which keeps list positions equal
                    // to entry positions.
                    preopenedContexts.Add(pkgctx);
                }
                catch (Exception ex)
                {
                    if (pkgctx != null)
                        pkgctx.Dispose();

                    // Releases every reader opened so far and empties the list, so the caller
                    // receives a collection with no contexts and only LoadError set.
                    preopenedContexts.Dispose();
                    preopenedContexts.Clear();
                    LogMessage("Error processing package {0}: {1}", entries[i].PackageDirectoryName, ex);
                    // The directory name stands in for both location and package name, since the
                    // package's manifest may never have been parsed.
                    preopenedContexts.LoadError = new PackageNotWrittenEventArgs(_deviceFactory.DeviceId, ex.Message,
                        new PackageResult(entries[i].PackageDirectoryName, entries[i].PackageDirectoryName, "", "", PalPackageDbInfo.NotInstalled, null));
                    return false;
                }
            }

            //Process packages with same name, but different variant conditions.
            foreach (string sameNameKey in duplicatePackages.Keys)
            {
                // Position in the list of the entry that is kept. Example: indexes [1, 4, 6] give
                // entryIxOut 2, so entries 1 and 4 are forbidden and 6 is kept; a single index
                // gives 0 and nothing is forbidden.
                int entryIxOut = duplicatePackages[sameNameKey].Count - 1;

                if (entryIxOut>0)
                {
                    for (int ixList=0; ixList<entryIxOut; ++ixList)
                    {
                        forbiddenEntries[duplicatePackages[sameNameKey][ixList]] = true;
                    }
                }
            }
                
            return true;
        }

        /// <summary>
        /// Has three outcomes. It returns null when the profile must not run now: a scheduled
        /// package while offSchedule is set, or an error while checking a package; on these paths
        /// every opened reader has already been disposed. It returns a collection with only
        /// LoadError set when a package could not be opened. Otherwise it returns the contexts to
        /// execute, possibly none.
        /// </summary>
        private PalPackageContextCollection LoadProfilePackages(PalProfileManifest profileManifest, bool offSchedule, bool verbose)
        {
            string deviceId = _deviceFactory.DeviceId;
            PalProfileManifestEntry[] entries = profileManifest.Entries;
            // Marks contexts that will not run and are disposed at the end: the losers of a
            // variant collision and packages that are already up to date.
            bool[] forbiddenEntries = new bool[entries.Length];
            PalPackageContextCollection preopenedContexts = new PalPackageContextCollection();

            //Package Variant Collision data
            Dictionary<string, List< int > > duplicatePackages = new Dictionary<string, List< int > >();

            // On failure preopenedContexts is empty and carries LoadError. It is returned so
            // PrepareExecute hands it to an Executor, which reports the error.
            if (!GenerateVariantCollisionData(entries, preopenedContexts, duplicatePackages, forbiddenEntries))
                return preopenedContexts;

            // Holds the same context objects as preopenedContexts, not copies, and takes over
            // ownership of those it receives.
            PalPackageContextCollection usableConfigs = new PalPackageContextCollection();
            for (int i = 0; i < entries.Length; ++i)
            {
                if (forbiddenEntries[i])
                    continue;

                PalPackageContext pkgctx = null;

                try
                {
                    pkgctx = preopenedContexts[i];

                    // Falls back to verify.dat when there is no manifest.dat;
                    // CreatePalPackageContext guarantees that one of them is non-null.
                    PalPackageDatBase org_manifest = pkgctx.Manifest;
                    if (null == org_manifest)
                        org_manifest = pkgctx.ValidationManifest;

                    PalPackageDbInfo pinfo = new PalPackageDbInfo
						(org_manifest.Version, 
						 org_manifest.Variant, 
						 org_manifest.Type);

                    PalPackageDbInfo dbvers = _db.GetInstalledVersion(deviceId, org_manifest.Name);

                    // Same version as installed but never validated: the message is logged and the
                    // context falls through to be added, so its verify.dat runs.
                    if ((pinfo.Version.Equals(dbvers.Version)) && pkgctx.RequiresValidation && !dbvers.Validated.HasValue)
                    {
                        LogMessage("Validation required: package {0} ({1}) needs to be validated for device {2} (currently {3}).",
                            org_manifest.Name, pinfo.ToString(), deviceId, dbvers.ToString());
                    }
                    else if((pinfo.Version.Equals(dbvers.Version)) && pkgctx.RequiresValidation && dbvers.Validated.HasValue && !dbvers.Validated.Value)
                    {
                        // A recorded failed validation at the same version also falls through, so
                        // the package is added again.
                        LogMessage("Validation failed: package {0} ({1}) needs to be rewritten for device {2} (currently {3}).",
                            org_manifest.Name, pinfo.ToString(), deviceId, dbvers.ToString());
                    }
                    else if (!pinfo.InstallsOver(dbvers))
                    {
                        // Reached when pinfo does not install over the database record, meaning
                        // there is nothing newer to push.
                        if (verbose)
                            LogMessage("Package {0} is already up-to-date for device {1} ({2})", org_manifest.Name, deviceId, dbvers.ToString());

                        /* If this is a member of a collision set, don't throw it away.  We will post
                         * an error about the rejected set shortly.  */
                        if ((pkgctx.Manifest != null) && (pkgctx.Manifest.Variant != null) &&
                            duplicatePackages.ContainsKey(pkgctx.Manifest.Name) &&
                            (duplicatePackages[pkgctx.Manifest.Name].Count > 1))
                        {
                            // The survivor of a collision stays in the run even when up to date,
                            // with its conflicting variants attached.
                            GenerateDuplicateVariantErrorMessage(pkgctx, entries, preopenedContexts, duplicatePackages);
                            usableConfigs.Add(pkgctx);
                        }
                        else
                        {
                            // Marked so that the loop after this one disposes its context.
                            forbiddenEntries[i] = true;
                        }
                        continue;
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("Update required: package {0} ({1}) needs to be pushed for device {2} (currently {3}).", org_manifest.Name, pinfo.ToString(), deviceId, dbvers.ToString());
                        // A package flagged UseSchedule stops the whole profile when offSchedule
                        // is set. No package of the profile is prepared, and null tells
                        // PrepareExecute to return no executor.
                        if (org_manifest.UseSchedule && offSchedule)
                        {
                            sb.Append("However, this package is configured to only be applied off-hours.");
                            LogMessage(sb.ToString());
                            // Disposes every context, including those already added to
                            // usableConfigs, since those are the same objects.
                            preopenedContexts.Dispose();
                            return null;
                        }
                        else
                        {
                            LogMessage(sb.ToString());
                        }
                    }

                    // Reached for packages that need a push or a validation.
                    GenerateDuplicateVariantErrorMessage(pkgctx, entries, preopenedContexts, duplicatePackages);
                    usableConfigs.Add(pkgctx);
                }
                catch (Exception ex)
                {
                    // Any failure here abandons the profile and releases all readers.
                    preopenedContexts.Dispose();
                    LogMessage("Error processing package {0}: {1}", entries[i].PackageDirectoryName, ex);
                    return null;
                }
            }

            // Non-forbidden contexts are left open because usableConfigs holds the same objects
            // and now owns them.
            for (int i = 0; i < forbiddenEntries.Length; ++i)
            {
                if (forbiddenEntries[i])
                {
                    preopenedContexts[i].Dispose();
                }
            }

            return usableConfigs;
        }

        /// <summary>
        /// Runs prepared package contexts in profile order against one device. It owns the
        /// collection: Execute disposes it when finished, and Dispose covers an executor that is
        /// never run.
        /// </summary>
        private class Executor : IPalProfileExecutor
        {
            public Executor(PalProfileEngine engine, bool offSchedule, bool verbose, PalPackageContextCollection packages)
            {
                this.engine = engine;
                this.offSchedule = offSchedule;
                this.verbose = verbose;
                this.packages = packages;
            }

            private PalProfileEngine engine;
            private bool offSchedule;
            private bool verbose;
            private PalPackageContextCollection packages;

            private IPalAgentDatabase _db { get { return engine._db; } }
            private IPalDeviceAdapterFactory _deviceFactory { get { return engine._deviceFactory; } }

            private void LogMessage(string message)
            {
                engine.LogMessage(message);
            }

            private void LogMessage(string format, params object[] args)
            {
                engine.LogMessage(format, args);
            }

            private PalComponentLogger _logger { get { return engine._logger; } }

#pragma warning disable 67
            public event Action<PackageWrittenEventArgs> PackageWritten;
            public event Action<PackageNotWrittenEventArgs> PackageNotWritten;
#pragma warning restore 67

            public bool Execute()
            {
                // The using disposes every context's reader when Execute ends, whether by return
                // or by exception.
                using (packages)
                {
                    // Set when a package could not be opened. The collection then has no contexts,
                    // so this failure is the only thing reported.
                    if (packages.LoadError != null)
                    {
                        if (PackageNotWritten != null)
                            PackageNotWritten(packages.LoadError);
                        return false;
                    }

                    string deviceId = _deviceFactory.DeviceId;

                    foreach (PalProfileEngine.PalPackageContext ctx in packages)
                    {
                        PalPackageDatBase manifest = ctx.Manifest;
                        if (null == manifest)
                            manifest = ctx.ValidationManifest;

                            // Built from the same manifest fields LoadProfilePackages used, and
                            // compared against a fresh database read.
                            PalPackageDbInfo pinfo = new PalPackageDbInfo
							(manifest.Version, 
						 	manifest.Variant, 
						 	manifest.Type);
                        
                        // Read again instead of reusing the check from LoadProfilePackages,
                        // because an earlier package in this loop may have reset the device's
                        // records through a firmware, baseconfig or forms write below.
                        PalPackageDbInfo dbvers = _db.GetInstalledVersion(deviceId, manifest.Name);
                        // Skipped only when the package is already installed and recorded as
                        // validated. An installed package that is unvalidated, or that failed
                        // validation, still runs so its verification is redone.
                        if (!pinfo.InstallsOver(dbvers) && dbvers.Validated.HasValue && dbvers.Validated.Value)
                        {
                            // Already installed.
                            LogMessage("Package {0} is already up-to-date for device {1} ({2})", manifest.Name, 
                                    deviceId, dbvers.ToString());
                            continue;
                        }

                        LogMessage("Executing package '{0}' from '{1}'", manifest.Name, manifest.PackageLocation);

                        // The flag is true when the installed version is current, and the
                        // database's validation state is passed along with it. ctx.Manifest may be
                        // null for a package that has only verify.dat.
                        using (PalPackageEngine pengine = new PalPackageEngine(engine._ctx, ctx.Manifest, ctx.ValidationManifest, ctx.ContentReader, 
                                    (!pinfo.InstallsOver(dbvers)),
                                    dbvers.Validated
                            ))
                        {

                            try
                            {
                                PalPackageEngine.ExecutionResult r = pengine.Execute();

                                // Copies the validation outcome into the record before it is
                                // stored.
                                pinfo.Validated = r.Validated;
                                if (r.Written)
                                {
                                    LogMessage("Successfully pushed package {0} ({1}) to device {2}", manifest.Name, pinfo.ToString(), deviceId);

                                    // These resets run before OnPackageWritten so that the record
                                    // stored for this package is not itself wiped. For example, a
                                    // firmware write deletes all of the device's data and then
                                    // records only the firmware package.
                                    if (pinfo.Type == "firmware")
                                    {
                                        LogMessage("Firmware triggered reset to package info for device {0}.  All packages will be reset.", deviceId);
                                        _db.DeleteDeviceData(deviceId);
                                    }
                                    else if (pinfo.Type == "baseconfig")
                                    {
                                        LogMessage("BaseConfig triggered reset to package info for device {0}.  All non-firmware packages will be reset.", deviceId);
                                        // Keeps firmware records; the records of every other type
                                        // are dropped.
                                        _db.DeleteAllDeviceDataExcept(deviceId, "firmware");
                                    }
                                    else if (pinfo.Type == "forms")
                                    {
                                        LogMessage("Form package triggered reset to ads info for device {0}.  All 'ads' will be reset.", deviceId);
                                        // Drops only the device's "ads" records.
                                        _db.DeleteDeviceData(deviceId, "ads");
                                    }

                                    _db.OnPackageWritten(deviceId, manifest.Name, pinfo);

                                    if (PackageWritten != null)
                                        PackageWritten(new PackageWrittenEventArgs(deviceId, manifest.Name, offSchedule, new PackageResult(manifest.PackageLocation, manifest.Name, manifest.Hash, manifest.HashAlgorithm, pinfo, r.ValidationResults)));

                                    // Discarded variants of the same name are reported only after
                                    // the surviving package has been written, one event for each.
                                    if ((ctx.ConflictingVariants != null) && (PackageNotWritten != null))
                                    {
                                        foreach(PackageResult ignoredVariant in ctx.ConflictingVariants)
                                        {
                                            StringBuilder sb = new StringBuilder();
                                            sb.Append("Package was discarded due to conflict with Name=\"");
                                            sb.Append(manifest.Name);
                                            sb.Append("\" Package=\"");
                                            sb.Append(manifest.PackageLocation);
                                            sb.Append("\"");
                                            PackageNotWritten(new PackageNotWrittenEventArgs(deviceId, sb.ToString(), ignoredVariant));
                                        }
                                    }
                                }
                                else
                                {
                                    string message = string.Format("Failed to push package {0} version {1} to device {2}", manifest.Name, pinfo.ToString(), deviceId);
                                    LogMessage(message);

                                    // Example: two results give "A: expected '1', actual '2'; B:
                                    // expected 'x', actual 'y'".
                                    if ((r.ValidationResults != null) && (r.ValidationResults.Length > 0))
                                    {
                                        string[] parts = new string[r.ValidationResults.Length];
                                        for (int i = 0; i < r.ValidationResults.Length; ++i)
                                        {
                                            parts[i] = string.Format("{0}: expected '{1}', actual '{2}'",
                                                    r.ValidationResults[i].Setting,
                                                    r.ValidationResults[i].Expected,
                                                    r.ValidationResults[i].Actual);
                                        }
                                        string pmt = string.Join("; ", parts);
                                        LogMessage(string.Format("Validation failures: {0}", pmt));
                                    }
                                    if (PackageNotWritten != null)
                                    {
                                        PackageResult pkgres = new PackageResult(manifest.PackageLocation, manifest.Name, manifest.Hash, manifest.HashAlgorithm, pinfo, r.ValidationResults);
                                        PackageNotWritten(new PackageNotWrittenEventArgs(deviceId, message, pkgres));
                                    }
                                    // A failed package ends the run. Later packages in the
                                    // collection are not attempted, but the using still disposes
                                    // them.
                                    return false;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Only PalAbortException gets the extra log line. Every exception
                                // is reported through PackageNotWritten and then rethrown to the
                                // caller.
                                if (ex is PalAbortException)
                                {
                                    LogMessage("Unknown result for pushing package {0} ({1}): {2}", manifest.Name, pinfo.ToString(), ex.Message);
                                }
                                if (PackageNotWritten != null)
                                {
                                    PackageResult pkgres = new PackageResult(manifest.PackageLocation, manifest.Name, manifest.Hash, manifest.HashAlgorithm, pinfo, null);
                                    PackageNotWritten(new PackageNotWrittenEventArgs(deviceId, ex.Message, pkgres));
                                }
                                throw;
                            }
                            finally
                            {
                                // Releases this package's reader as soon as the package has run,
                                // whether it succeeded or threw.
                                ctx.Dispose();
                            }
                        }
                    }
                    return true;
                }
            }

            public void Dispose()
            {
                packages.Dispose();
            }
        }

        /// <summary>
        /// Returns null when nothing should run: either LoadProfilePackages abandoned the profile
        /// or every package is up to date. Otherwise the returned executor owns the package
        /// contexts and must be executed or disposed.
        /// </summary>
        public IPalProfileExecutor PrepareExecute(PalProfileManifest profileManifest, bool offSchedule, bool verbose)
        {
            PalProfileManifestEntry[] entries = profileManifest.Entries;

            if (verbose)
                LogMessage("Processing profile from {0} ({1} packages)", PalEngineUtil.GetLocationName(profileManifest.BaseUri), entries.Length);

            PalPackageContextCollection preopenedContexts = LoadProfilePackages(profileManifest, offSchedule, verbose);
            if (preopenedContexts == null) return null;

            // A load error still yields an executor, so that Execute can raise PackageNotWritten
            // for it.
            if (preopenedContexts.Count == 0 && preopenedContexts.LoadError == null)
            {
                if (verbose)
                    LogMessage("All packages from {0} are up-to-date.", PalEngineUtil.GetLocationName(profileManifest.BaseUri));
                return null;
            }
            return new Executor(this, offSchedule, verbose, preopenedContexts);
        }
    }
}
