/*
 * Moves SQL Server LocalDB instance folders left under Windows.Old back into the live system
 * profile, for both the System32 and SysWOW64 locations. The constructor builds the four source
 * and destination paths. PreformRecovery asks ShouldTryToRecover, which sets the two bit flags,
 * then moves each flagged folder and stores the next allowed run time in the registry one day
 * ahead. NullDBRecovery offers the same interface and does nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace OperaServiceLibrary
{
    /// <summary>
    /// Implements the recovery interface with an empty body, so calling it has no effect.
    /// </summary>
    public class NullDBRecovery: IDBAutoRecovery
    {
        public void PreformRecovery()
        {

        }
    }

    public class DBAutoRecovery : IDBAutoRecovery
    {
        /// <summary>
        /// Registry key under HKEY_LOCAL_MACHINE that holds the earliest time the next recovery may
        /// run, stored as a DateTime string.
        /// </summary>
        private const string LastAutoRecovertyREGKey = @"SOFTWARE\Pellaren\FCC";
        private const string LastAutoRecovertyREGValue = @"NextRecoveryTime";
       
        private const string folder64 = @"System32";
        /// <summary>
        /// Alias through which a 32-bit process reaches the real System32 folder instead of being
        /// redirected to SysWOW64.
        /// </summary>
        private const string folder64Redirect = @"Sysnative";
        private const string folder32 = @"SysWOW64";
        private const string LocalDBPath = @"config\systemprofile\AppData\Local\Microsoft\Microsoft SQL Server Local DB\Instances";
        
       
        private readonly string destPath64;
        private readonly string srcPath64;
        private readonly string destPath32;
        private readonly string srcPath32;

        private const string instancePath = "v11.0";

        /// <summary>
        /// Set by ShouldTryToRecover and read by PreformRecovery, so they hold valid values only
        /// after that check has run.
        /// </summary>
        private bool bit32Recovery = false;
        private bool bit64Recovery = false;

        public DBAutoRecovery()
        {
            string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
            string systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
            // A value such as "C:" has length 2, so a separator is added and Path.Combine yields
            // "C:\Windows.Old" instead of the drive-relative "C:Windows.Old". A null value
            // compares false and is left unchanged.
            if(systemDrive?.Length < 3)
            {
                systemDrive = systemDrive + Path.DirectorySeparatorChar;
            }
            
            
            // A 32-bit process is redirected from System32 to SysWOW64, so it uses Sysnative to
            // reach the 64-bit location.
            if (Environment.Is64BitProcess)
            {
                destPath64 = Path.Combine(systemRoot, folder64, LocalDBPath);
            }
            else
            {
                destPath64 = Path.Combine(systemRoot, folder64Redirect, LocalDBPath);
            }
            srcPath64 = Path.Combine(systemDrive, "Windows.Old", "WINDOWS" , folder64, LocalDBPath);
            destPath32 = Path.Combine(systemRoot, folder32, LocalDBPath);
            srcPath32 = Path.Combine(systemDrive, "Windows.Old", "WINDOWS", folder32, LocalDBPath);
        }

        public void PreformRecovery()
        {
            try
            {
                Console.WriteLine("Is 64bit:"+Environment.Is64BitProcess);
                
                if (!ShouldTryToRecover())
                {
                    return;
                }
                if (bit32Recovery)
                {
                    RecoverDBFiles(srcPath32, destPath32, instancePath);
                }
                if (bit64Recovery)
                {
                    RecoverDBFiles(srcPath64, destPath64, instancePath);
                }
                // This line is reached only when no move threw, so a failure leaves the stored
                // time unchanged and the next call retries. If the 32-bit move succeeded and the
                // 64-bit one failed, the retry finds the 32-bit destination present and moves only
                // the 64-bit folder.
                NextRecoveryTime = DateTime.Now.AddDays(1);
            }
            catch (Exception e)
            {
                // Any failure, including a registry error, is only written to the console and is
                // not rethrown.
                Console.WriteLine(e.ToString());
            }
        }

        private void RecoverDBFiles(string srcPath, string destPath, string instansePath)
        {
            // Creates the Instances parent because Directory.Move needs the destination's parent
            // to exist. The instance folder itself must not exist yet.
            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }
            Directory.Move(Path.Combine(srcPath, instancePath), Path.Combine(destPath, instancePath));
        }

        private bool ShouldTryToRecover()
        {
            // Proceeds only in session 0, where Windows services run, and only after the stored
            // next-recovery time has passed.
            if (Process.GetCurrentProcess().SessionId != 0)
            {
                return false;
            }
            if (NextRecoveryTime > DateTime.Now)
            {
                return false;
            }

            // Each flag is true only when the old instance folder exists and the live one does
            // not, so an existing instance is never overwritten.
            bit32Recovery = CheckDirectoryRecovery(Path.Combine(srcPath32, instancePath), Path.Combine(destPath32, instancePath));
            Console.WriteLine("32bit recon:"+ bit32Recovery);
            
            bit64Recovery = CheckDirectoryRecovery(Path.Combine(srcPath64, instancePath), Path.Combine(destPath64, instancePath));
 
            if (!bit32Recovery && !bit64Recovery)
            {
                return false;
            }
            return true;
        }

        private bool CheckDirectoryRecovery(string srcPath, string destPath)
        {
            if (!Directory.Exists(srcPath))
            {
                return false;
            }
            if (Directory.Exists(destPath))
            {
                return false;
            }
            return true;
        }

        private DateTime NextRecoveryTime
        {
            get
            {
                using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LastAutoRecovertyREGKey))
                {
                    if (regKey == null)
                    {
                        // A missing key, a missing value or an unparsable string each yields a
                        // fixed early date, so the time check passes and recovery may run.
                        return new DateTime(2000,1,1);
                    }
                    try
                    {
                        String retDateTime = (String)regKey.GetValue(LastAutoRecovertyREGValue, null);
                        if (retDateTime == null)
                        {
                            return new DateTime(2000,1,1);
                        }
                        return DateTime.Parse(retDateTime);
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine(e.ToString());
                        return new DateTime(2000,1,1);
                    }
                }
            }
            set
            {
                RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LastAutoRecovertyREGKey, true);
                if (regKey == null)
                {
                    regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(LastAutoRecovertyREGKey);
                }
                // Writes the time in its default string form, which the getter reads back with
                // DateTime.Parse.
                regKey.SetValue(LastAutoRecovertyREGValue, value.ToString());
                regKey.Close();
            }
        }
    }
}
