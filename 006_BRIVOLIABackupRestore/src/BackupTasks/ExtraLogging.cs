/*
 * Collects diagnostic text files for the support archive. MakeExtraLoggingActions builds a map
 * from timestamped file names to writer actions, and WriteExtraLogging runs each entry through
 * PerformAction. PerformAction writes the action's output into an in-memory UTF-8 stream and zips
 * it under ExtraLogging. Most actions run an OS tool through GetInfo, which returns the tool's
 * standard output or an error message as text, so a missing tool leaves a note in the file instead
 * of stopping the run. A failure in one action is logged and the rest still run, and task progress
 * advances once per action.
 */
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ExtensionUtils;
using SOLLAVEX.Configuration;
using _BRIVOLIA.Tasks;

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	public static class ExtraLogging
	{
		/// <summary>
		/// Each Write*Info helper picks the command for the running OS and writes its output.
		/// GetInfo already turns start failures into text, so these catches only log errors from
		/// the writer itself.
		/// </summary>
		private static void WriteCustomNetStatInfo(StreamWriter sw)
		{
			try
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
					sw.Write(GetInfo("netstat", "-l -p"));
				else
					sw.Write(GetInfo("netstat", "-ano -b"));
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		private static void WriteIpConfigInfo(StreamWriter sw)
		{
			try
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
					sw.Write(GetInfo("/sbin/ifconfig", null));
				else
					sw.Write(GetInfo("ipconfig", "/all"));
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		private static void WriteRouteInfo(StreamWriter sw)
		{
			try
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
					sw.Write(GetInfo("/sbin/route", null));
				else
					sw.Write(GetInfo("route", "print"));
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		/// <summary>
		/// Runs one action against a fresh MemoryStream and adds the result to the archive as
		/// ExtraLogging/logName. A throwing action or zip step is logged with the file name and
		/// does not stop the remaining actions.
		/// </summary>
		internal static void PerformAction(_brivoliaBackup owner, ExtraLoggingTask tsk, string logName, Action<StreamWriter> logMaker)
		{
			owner.Log.LogInformation("Creating extra log {Filename}", logName);
			using MemoryStream ms = new MemoryStream();
			StreamWriter sw = new StreamWriter(ms, Encoding.UTF8);
			try
			{
				logMaker.Invoke(sw);
				// Flush moves the writer's buffered text into ms; without it the zipped entry
				// could be short or empty. The writer is not disposed, because disposing a
				// StreamWriter also closes the stream it wraps.
				sw.Flush();
				// The stream position is at the end after writing, so it is rewound for ZipFile to
				// read from the first byte.
				ms.Seek(0, SeekOrigin.Begin);
				owner.ZipFile(Path.Combine("ExtraLogging", logName), ms);
			}
			catch (Exception ex)
			{
				owner.Log.LogError("An error occurred while writing {Filename}", logName);
				owner.Log.LogException(ex);
			}

			// Progress advances after both success and failure, so it reaches the MaxProgressValue
			// that WriteExtraLogging set.
			tsk.CurrentProgressValue++;
			tsk.FireProgressChanged();
		}

		private static string GenerateName(string name)
		{
			// Appends a second-resolution local timestamp, so "sollavexIPConfig" becomes
			// "sollavexIPConfig_" followed by 12 digits and ".txt".
			return $"{name}_{DateTime.Now.ToString("yyMMddHHmmss")}.txt";
		}

		/// <summary>
		/// Returns the full set of actions: the common network, system and process reports, the
		/// Linux-only reports, and then any caller-supplied dynamicActions, each given a
		/// timestamped name. Dictionary.Add throws if a dynamic key produces a name that is already
		/// present.
		/// </summary>
		public static Dictionary<string, Action<StreamWriter>> MakeExtraLoggingActions(IPhoneSystem phoneSystem, bool includeRegistry,
			Dictionary<string, Action<StreamWriter>> dynamicActions = null)
		{
			Dictionary<string, Action<StreamWriter>> logActions = new Dictionary<string, Action<StreamWriter>>()
			{
				{
					GenerateName("sollavexCustomNetStat"), WriteCustomNetStatInfo
				},
				{
					GenerateName("sollavexSystemNetStat"), (x) =>
					{
						x.Write(GetInfo("netstat", "-ano"));
					}
				},
				{
					GenerateName("sollavexIPConfig"), WriteIpConfigInfo
				},
				{
					GenerateName("sollavexRoutePrint"), WriteRouteInfo
				},
				{
					GenerateName("sollavexSystemInfo"), (x) =>
					{
						WriteSystemInfo(x, phoneSystem);
					}
				},
				{
					GenerateName("sollavexNslookup"), (x) =>
					{
						var sipDomain = phoneSystem.GetParameterValue("SIPDOMAIN");
						// CheckHostName returns Unknown for null, empty or malformed values, so in
						// those cases nothing is written and the file is empty. The second
						// nslookup argument makes it query that server instead of the host's
						// configured resolver.
						if (Uri.CheckHostName(sipDomain) != UriHostNameType.Unknown)
							x.Write(GetInfo("nslookup", $"{sipDomain} 8.8.8.8"));
					}
				},
				{
					GenerateName("sollavexRunningProcesses"), (sw) =>
					{
						sw.WriteLine("Running Processes");
						sw.WriteLine();
						sw.WriteLine("  Process Name                        ID    Ses ID     Thread Count  Virtual Mem Size   Working Set Start Time              Base Priority");
						// Sorting by name places instances of the same program on adjacent lines.
						var processes = Process.GetProcesses().OrderBy(x => x.ProcessName);
						string curName = string.Empty;
						foreach (var p in processes)
						{
							try
							{
								DateTime startTime;
								try
								{
									// StartTime throws for processes the caller may not inspect or
									// that have already exited, so DateTime.MinValue marks an
									// unknown start time in the row.
									startTime = p.StartTime;
								}
								catch
								{
									startTime = DateTime.MinValue;
								}

								curName = p.ProcessName;
								// The idle pseudo-process is left out of the table.
								if (curName.Equals("idle", StringComparison.OrdinalIgnoreCase))
								{
									continue;
								}

								// Negative alignments left-justify each value and pad it to the
								// column widths of the header line above.
								sw.WriteLine("  {0,-34}{1, -6}{2, -11}{3, -14}{4, -19}{5, -12}{6, -24}{7}", p.ProcessName,
									p.Id, p.SessionId, p.Threads.Count, p.VirtualMemorySize64, p.WorkingSet64, startTime,
									p.BasePriority);
							}
							catch (Exception e)
							{
								Log.Error($"An error occurred while writing infos about one process: {curName}");
								Log.Exception(e);
							}
						}
					}
				},
			};

			// These three reports are added only on Linux; each one catches and logs its own
			// errors.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				logActions.Add(GenerateName("sollavexVirtWhat"), (x) =>
				{
					try
					{
						x.Write(GetInfo("/usr/bin/sudo", $"/usr/sbin/virt-what"));
					}
					catch (Exception e)
					{
						Log.Exception(e);
					}
				});

				logActions.Add(GenerateName("diskinfo.txt"), (x) =>
				{
					try
					{
						x.Write(GetInfo("df", "-h"));
					}
					catch (Exception e)
					{
						Log.Exception(e);
					}
				});

				logActions.Add(GenerateName("meminfo.txt"), (x) =>
				{
					try
					{
						x.Write(GetInfo("cat", "/proc/meminfo"));
					}
					catch (Exception e)
					{
						Log.Exception(e);
					}
				});
			}



			if (dynamicActions != null)
			{
				foreach (var kvp in dynamicActions)
				{
					// Caller-supplied actions are appended after the built-in ones, so they run
					// last.
					logActions.Add(GenerateName(kvp.Key), kvp.Value);
				}
			}

			return logActions;
		}

		/// <summary>
		/// Sets the progress range to the number of actions and runs them in dictionary enumeration
		/// order, one zip entry per action.
		/// </summary>
		internal static void WriteExtraLogging(_brivoliaSupportInfo owner, ExtraLoggingTask tsk, Dictionary<string, Action<StreamWriter>> actions)
		{
			owner.Log.LogInformation("WriteExtraLogging started");
			tsk.CurrentProgressValue = 0;
			tsk.MaxProgressValue = actions.Count;
			foreach (var kvp in actions)
			{
				PerformAction(owner, tsk, kvp.Key, kvp.Value);
			}

			owner.Log.LogInformation("WriteExtraLogging finished");
			GC.Collect();
		}

		/// <summary>
		/// Starts cmd without a shell or window and returns everything it writes to standard
		/// output, decoded with the console encoding. Standard error is not captured. Any exception
		/// is returned as its message instead of being thrown, so callers always get a string.
		/// </summary>
		private static string GetInfo(string cmd, string args)
		{
			try
			{
				using var proc = new Process();
				proc.StartInfo.UseShellExecute = false;
				proc.StartInfo.FileName = cmd;
				if (args != null)
					proc.StartInfo.Arguments = args;
				proc.StartInfo.RedirectStandardOutput = true;
				proc.StartInfo.StandardOutputEncoding = EncodingHelper.GetConsoleEncoding();
				proc.StartInfo.CreateNoWindow = true;

				proc.Start();
				// Reading the output to the end before WaitForExit keeps the child from blocking
				// on a full output pipe while this thread waits for it to exit.
				var ret = proc.StandardOutput.ReadToEnd();
				proc.WaitForExit();
				return ret;
			}
			catch (Win32Exception win32Exception) when (win32Exception.NativeErrorCode == 2)
			{
				return "The system cannot find the file specified.";
			}
			catch (Exception exception)
			{
				return exception.Message;
			}
		}

		/// <summary>
		/// Writes a "[General]" block in which each value has its own try, so a failing item writes
		/// its error text and the rest continue. Phone-system counts and parameters follow, then OS
		/// details. Only a failure in the phone-system part or later reaches the outer catch, which
		/// logs it and ends the report early.
		/// </summary>
		private static void WriteSystemInfo(StreamWriter sw, IPhoneSystem ps)
		{
			try
			{
				sw.WriteLine("System Info");
				sw.WriteLine("");
				sw.WriteLine("[General]");
				try
				{
					sw.WriteLine($"ProcessorCount = {Environment.ProcessorCount}");
				}
				catch (Exception e)
				{
					sw.WriteLine("ProcessorCount = " + e.Message);
				}

				try
				{
					var sysInfo = new SystemInformation();
					MemoryInfo memInfo = new MemoryInfo();
					sysInfo.GetMemoryInfo(ref memInfo);

					// Shifting by 20 divides by 1,048,576, turning the raw value into the MB the
					// labels use. For example, 5,368,709,120 becomes 5120, which is above 1024 and
					// is printed as 5120 >> 10 = 5 GB (whole numbers, truncated).
					var totalDiskSpace = memInfo.TotalDiskSpace >> 20;
					var freeDiskSpace = memInfo.FreeDiskSpace >> 20;
					if (totalDiskSpace > 1024)
						sw.WriteLine($"TotalDiskSpace = {totalDiskSpace >> 10} GB");
					else
						sw.WriteLine($"TotalDiskSpace = {totalDiskSpace} MB");

					if (freeDiskSpace > 1024)
						sw.WriteLine($"FreeDiskSpace = {freeDiskSpace >> 10} GB");
					else
						sw.WriteLine($"FreeDiskSpace = {freeDiskSpace} MB");

					var totalPhysicalMemory = memInfo.TotalPhysicalMemory >> 20;
					var freePhysicalMemory = memInfo.FreePhysicalMemory >> 20;
					// Memory uses float division with the "F" format (two decimals) instead of a
					// shift, so 3000 MB prints as 3000 / 1024 = 2.93 GB.
					if (totalPhysicalMemory > 1024)
						sw.WriteLine($"TotalPhysicalMemory = {(float)totalPhysicalMemory / 1024:F} GB");
					else
						sw.WriteLine($"TotalPhysicalMemory = {totalPhysicalMemory} MB");

					if (freePhysicalMemory > 1024)
						sw.WriteLine($"FreePhysicalMemory = {(float)freePhysicalMemory / 1024:F} GB");
					else
						sw.WriteLine($"FreePhysicalMemory = {freePhysicalMemory} MB");
				}
				catch (Exception e)
				{
					sw.WriteLine("TotalDiskSpace=" + e.Message);
				}

				try
				{
					sw.WriteLine("OSArchitecture = {0}", RuntimeInformation.OSArchitecture);
				}
				catch (Exception e)
				{
					sw.WriteLine("OSArchitecture = cannot retrieve: {0}", e.Message);
				}

				try
				{
					sw.WriteLine("OSDescription = {0}", RuntimeInformation.OSDescription);
				}
				catch (Exception e)
				{
					sw.WriteLine("OSDescription = cannot retrieve: {0}", e.Message);
				}

				try
				{
					sw.WriteLine("ProcessArchitecture = {0}", RuntimeInformation.ProcessArchitecture);
				}
				catch (Exception e)
				{
					sw.WriteLine("ProcessArchitecture = cannot retrieve: {0}", e.Message);
				}

				try
				{
					sw.WriteLine("FrameworkDescription = {0}", RuntimeInformation.FrameworkDescription);
				}
				catch (Exception e)
				{
					sw.WriteLine("FrameworkDescription = cannot retrieve: {0}", e.Message);
				}

				sw.WriteLine();
				sw.WriteLine("[BRIVOLIA PhoneSystem Info]");
				// Each collection is held in a disposer for the whole nested block, and only its
				// Length is read before it is released at the block's end.
				using (var extensions = ps.GetExtensions().GetDisposer())
				{
					sw.WriteLine($"Number of Extensions = {extensions.Length}");
					using (var queues = ps.GetQueues().GetDisposer())
					{
						sw.WriteLine($"Number of Queues = {queues.Length}");
						using (var groups = ps.GetRingGroups().GetDisposer())
						{
							sw.WriteLine($"Number of RingGroups = {groups.Length}");
							using (var ivrs = ps.GetIVRs().GetDisposer())
							{
								sw.WriteLine($"Number of IVRs = {ivrs.Length}");
								sw.WriteLine("MULTICOMPANYMODE = " + ps.GetParameterValue("MULTICOMPANYMODE"));
								sw.WriteLine("ALLOWUSEBUSYOPTFORGROUP = " +
								             ps.GetParameterValue("ALLOWUSEBUSYOPTFORGROUP"));
								sw.WriteLine("FIREWALL_CHECKER_RESULT = " + ps.GetParameterValue("FIREWALL_CHECKER_RESULT"));
								sw.WriteLine("SYSTEMLOGGINGLEVEL = " + ps.GetParameterValue("SYSTEMLOGGINGLEVEL"));
								sw.WriteLine("VERSION = " + ps.GetParameterValue("VERSION"));
								sw.WriteLine("RESTORED_FROM_VERSION = " + ps.GetParameterValue("RESTORED_FROM_VERSION"));
								sw.WriteLine("ADJUST_FROM_VERSION = " + ps.GetParameterValue("ADJUST_FROM_VERSION"));
								sw.WriteLine();
								// The HashSet collapses several running instances of the same
								// program into one name.
								var relayProcesses = Process.GetProcesses().Where(x =>
										x.ProcessName.Contains("relay", StringComparison.OrdinalIgnoreCase))
									.Select(x => x.ProcessName).ToHashSet();
								if (relayProcesses.Count != 0)
									sw.WriteLine("relay = " + string.Join(",", relayProcesses));
								else
									sw.WriteLine("relay = not found");

								sw.WriteLine("[Operating System Info]");
								if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
								{
									sw.WriteLine(GetInfo("lscpu", null));
									sw.Write("ntpstat: ");
									sw.WriteLine(GetInfo("ntpstat", null));
								}
								else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
								{
									sw.WriteLine(GetInfo("systeminfo", null));
									sw.WriteLine("[Installed Softwares]");
									var keyLocalMachine = Microsoft.Win32.Registry.LocalMachine;
									// A missing key anywhere in the path yields null, so the list
									// is empty and no entries are printed.
									using var key = keyLocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
									var subKeys = key?.GetSubKeyNames() ?? Array.Empty<string>();
									for (var i = 0; i < subKeys.Length; i++)
									{
										// Subkey names starting with "KB" (case-sensitive ordinal
										// compare) are skipped, and only subkeys with a
										// DisplayName value are printed.
										if (string.CompareOrdinal(subKeys[i].ToString(), 0, "KB", 0, 2) != 0)
										{
											using var subKey = key?.OpenSubKey(subKeys[i]);
											if (subKey?.GetValue("DisplayName") != null)
											{
												var displayName = subKey?.GetValue("DisplayName")?.ToString();
												// Single quotes in the name are doubled before the
												// name is written.
												sw.WriteLine(displayName?.Replace("'", "''"));
											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Error("An error occurred while writing system information");
				Log.Exception(e);
			}
		}
	}
}
