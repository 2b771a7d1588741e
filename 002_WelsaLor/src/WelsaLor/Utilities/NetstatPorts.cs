using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// The port table is captured once, in the constructor. Any failure goes only to the console,
    /// leaving the list partial or empty.
    /// </summary>
    public class NetstatPorts
    {
        // constructor
        public NetstatPorts()
        {
            try
            {
                using (Process p = new Process())
                {
                    ProcessStartInfo ps = new ProcessStartInfo();
                    ps.FileName = @"netstat.exe";
                    ps.Arguments = @"-a -n -o";
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.UseShellExecute = false;
                    ps.RedirectStandardInput = true;
                    ps.RedirectStandardOutput = true;
                    ps.RedirectStandardError = true;
                    p.StartInfo = ps;

                    p.Start();
                    StreamReader output = p.StandardOutput;
                    StreamReader error = p.StandardError;
                    string res = output.ReadToEnd() + error.ReadToEnd();
                    int exitCode = p.ExitCode;
                    if (exitCode.ToString() != "0")
                    {
                        Console.WriteLine("NetStat command failed.   This may require elevated permissions.");
                    }
                    foreach (string row in Regex.Split(res, "\r\n"))
                    {
                        // Rows begin with spaces, so token 0 is empty and the protocol is token 1.
                        string[] netstatrow = Regex.Split(row, @"\s+");
                        //If its UDP or TCP
                        if (netstatrow.Length > 4 && (netstatrow[1].Equals("UDP") || netstatrow[1].Equals("TCP")))
                        {
                            //Turn Match condition into range condition and split into hostname:port
                            string IPAddr = Regex.Replace(netstatrow[2], @"\[(.*?)\]", "1.1.1.1").ToString();
                            try
                            {
                                // PIDs are read as Int32; rows that fail to convert are
                                // printed as unconvertible.
                                processPorts.Add(new NetstatPort(netstatrow[1] == "UDP" ? GetProcessName(Convert.ToInt32(netstatrow[4])) : GetProcessName(Convert.ToInt32(netstatrow[5]))
                                    , netstatrow[1] == "UDP" ? Convert.ToInt32(netstatrow[4]) : Convert.ToInt32(netstatrow[5])
                                    , IPAddr.Contains("1.1.1.1") ? string.Format("{0}v6", netstatrow[1]) : string.Format("{0}v4", netstatrow[1])
                                    , Convert.ToInt32(IPAddr.Split(new char[] { ':' })[1])));
                            }
                            catch
                            {
                                Console.WriteLine(string.Format("Could not convert the following NetStat row to a Process to Port mapping."));
                                Console.WriteLine(row);
                            }
                        }
                        else
                        {
                            //if not title of service or header and is not empty
                            //ignore empty lines and first two lines which are header rows.
                            if (!row.Trim().StartsWith("Proto") && !row.Trim().StartsWith("Active") && !String.IsNullOrWhiteSpace(row))
                            {
                                Console.WriteLine(string.Format("Unrecognized NetStat row to a Process to Port mapping."));
                                Console.WriteLine(row);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        #region Private Variables
        private List<NetstatPort> processPorts = new List<NetstatPort>();
        #endregion Private Variables
        #region Private Functions
        /// <summary>
        /// Name of the specified process ID
        /// </summary>
        /// <param name="ProcessId">Process Id</param>
        /// <returns>Name of the process</returns>
        private static string GetProcessName(int ProcessId)
        {
            string procName = "UNKNOWN";
            // Sometimes it does not find a process with the Id mentioned and throws an exception. so using a try catch
            try
            {
                // A process that has exited since netstat ran is reported as "UNKNOWN".
                procName = System.Diagnostics.Process.GetProcessById(ProcessId).ProcessName;
            }
            catch { }
            return procName;
        }
        #endregion Private Functions
        internal NetstatPort FindPort(int port)
        {
            // Returns the first match, or the default value when no entry has that port.
            return processPorts.Find(item => item.PortNumber == port);
        }
    }
}
