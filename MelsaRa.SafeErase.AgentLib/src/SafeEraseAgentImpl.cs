using MelsaRa.SafeErase.FunctionNano.ServiceInterface;
using Microsoft.Win32;
using MelsaRa.SafeErase.FunctionNano;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;

namespace MelsaRa.SafeErase.AgentLib
{
    /// <summary>
    /// Service-side implementation of the SafeEraseAgent service contract.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Reentrant, InstanceContextMode = InstanceContextMode.PerSession, AddressFilterMode = AddressFilterMode.Any)]
    public class SafeEraseAgentImpl : ISafeEraseAgent
    {
        /// <summary>
        /// Pause engine.
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool PauseEngine()
        {
            SafeEraseAgent.PauseEngine = true;

            return true;
        }

        /// <summary>
        /// Continue engine.
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool ContinueEngine()
        {
            SafeEraseAgent.PauseEngine = false;

            return true;
        }

        /// <summary>
        /// Sets logging information
        /// </summary>
        /// <param name="guiLog">Log show up in GUI</param>
        /// <param name="logDirectory">Logfile directory</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool SetLogging(bool guiLog, string logDirectory)
        {
            LogClass.LogGui = guiLog;
            LogClass.LogDirectory = logDirectory;
            return true;
        }


        /// <summary>
        /// Write an logentry to SafeEraseAgents logfile 
        /// </summary>
        /// <param name="logEntry">string to log</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool WriteToLog(string logEntry)
        {
            LogClass.WriteToLog(logEntry);
            return true;
        }

        /// <summary>
        /// Inits The Logging for DI Engine single File erasure 
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool InitDiskImageBaseLog()
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                 $"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}", EnvironmentVariableTarget.Process);

            try
            {
                RegistryKey HKLM;
                HKLM = Registry.LocalMachine;
                RegistryKey RK = HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorAssemblyVersion.ToString()}");
                RK.SetValue("LogFile", Path.Combine(LogClass.LogDirectory, @"DI_Engine.log"));
            }
            catch { return false; }

            return true;
        }

        /// <summary>
        /// Inits The Logging for the erase engine 
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool InitQUALERIOEngineLog()
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey", 
                $"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}", EnvironmentVariableTarget.Process);

            var newLogFile = "Engine_" + DateTime.Today.ToString("yyyy-MM-dd") + ".log";

            try
            {
                RegistryKey HKLM = Registry.LocalMachine;
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__LogFile__", Path.Combine(LogClass.LogDirectory, newLogFile));
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__LogLevel__", 11 | 4, RegistryValueKind.DWord);
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__LogNoEncrypt_@@__", 1298);
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__LogToFile__", 1);
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__NoFlush__", 0);
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__OpenConsole__", 0);
            } catch { return false; }

            return true;
        }

        /// <summary>
        /// Inits The Logging for DI Engine const directory 
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool InitDiskImageBaseLog2(string LogDirectory)
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                 $"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}", EnvironmentVariableTarget.Process);

            try
            {
                RegistryKey HKLM;
                HKLM = Registry.LocalMachine;
                RegistryKey RK = HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}");
                RK.SetValue("LogFile", Path.Combine(LogDirectory, @"DI_Engine.log"));
            }
            catch { return false; }

            return true;
        }

        /// <summary>
        /// Inits The Logging for the erase engine in the given directory 
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool InitQUALERIOEngineLog2(string LogDirectory)
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey", 
                $"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}", EnvironmentVariableTarget.Process);

            string newLogFile = string.Format("Engine_{0:yyyy-MM-dd}.log", DateTime.Today);
            try
            {
                RegistryKey HKLM = Registry.LocalMachine;
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__LogFile__", Path.Combine(LogDirectory, newLogFile));
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__LogLevel__", 11 | 4, RegistryValueKind.DWord);
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__LogNoEncrypt_@@__", 1298);
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__LogToFile__", 1);
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__NoFlush__", 1);
                HKLM.CreateSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}").SetValue("__OpenConsole__", 0);
            } catch { return false; }

            return true;
        }

        /// <summary>
        /// DeInits The Logging for DiskImage 
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool DeInitDiskImageBaseLog()
        {
            try
            {
                RegistryKey HKLM;
                HKLM = Registry.LocalMachine;
                HKLM = Registry.LocalMachine;
                RegistryKey RK = HKLM.OpenSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}", true);

                if (RK.GetValue("LogFile") != null)
                {
                    RK.DeleteValue("LogFile");
                }
            }
            catch { return false; }

            return true;
        }

        /// <summary>
        /// DeInits The Logging for the erase engine 
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool DeInitQUALERIOEngineLog()
        {
            try
            {
                RegistryKey HKLM;
                HKLM = Registry.LocalMachine;
                HKLM = Registry.LocalMachine;
                RegistryKey RK = HKLM.OpenSubKey($"SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\{Constants.MajorVersion}", true);

                if (RK.GetValue("__LogFile__") != null)
                {
                    RK.DeleteValue("__LogFile__");
                }
                if (RK.GetValue("__LogLevel__") != null)
                {
                    RK.DeleteValue("__LogLevel__");
                }
                if (RK.GetValue("__LogNoEncrypt_@@__") != null)
                {
                    RK.DeleteValue("__LogNoEncrypt_@@__");
                }
                if (RK.GetValue("__LogToFile__") != null)
                {
                    RK.DeleteValue("__LogToFile__");
                }
                if (RK.GetValue("__NoFlush__") != null)
                {
                    RK.DeleteValue("__NoFlush__");
                }
                if (RK.GetValue("__OpenConsole__") != null)
                {
                    RK.DeleteValue("__OpenConsole__");
                }
            }
            catch { return false; }

            return true;
        }

        /// <summary>
        /// Ping method.
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Ping()
        {
            /* This function is only called to check if the framework object is successfully initialized. */
            return true;
        }

        /// <summary>
        /// Delete sensitive from Query File Path to Webcache
        /// </summary>
        /// <param name="path">Query file path.</param>
        /// <param name="toDelete">history, cache, cookies to delete.</param>
        /// <returns>Errorcode.</returns>
        public int DelFromWebcacheV01(string path, string toDelete) {
            try
            {
                if (toDelete == "history")
                {
                    return IEHelper.DelHistoryFromWebCacheV01(path, new _LogFunc(WriteToLog));
                }
                else if (toDelete == "cache")
                {
                    return IEHelper.DelCacheFromWebCacheV01(path, new _LogFunc(WriteToLog));
                }
                else if (toDelete == "cookies")
                {
                    return IEHelper.DelCookiesFromWebCacheV01(path, new _LogFunc(WriteToLog));
                }
                return 1;
            }
            catch (Exception e)
            {
                WriteToLog(e.ToString());
                return 1;
            }

        }

        /// <summary>
        /// CHecks if file is locked
        /// </summary>
        /// <param name="path">filepath.</param>
        /// <returns>list of locking processes.</returns>
        public List<string> WhoIsLocking(string path)
        {
            return FileUtil.WhoIsLocking(path);
        }

        /// <summary>
        /// Copies file to target overwrite 
        /// </summary>
        /// <param name="tempfile"></param>
        /// <param name="target"></param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool CopyTempfileToTarget(string tempfile, string target)
        {
            try
            {
                using (File.OpenRead(tempfile)) { }

                if (File.Exists(target))
                    File.Delete(target);

                File.Copy(tempfile, target, true);
                return true;
            }
            catch (Exception e)
            {
                LogClass.WriteToLog(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Gets the running version of Agent 
        /// </summary>
        /// <returns></returns>
        public Version GetRunningAgentVersion()
        {
            try
            {
                Version version = null;
                var tempvers = System.Diagnostics.Process.GetProcessesByName("SafeEraseAgent")[0];
                Version.TryParse(tempvers.MainModule.FileVersionInfo.FileVersion, out version);
                return version;
            }

            catch (Exception e)
            {
                LogClass.WriteToLog(e.Message);
                Version version = null;
                Version.TryParse("0", out version);
                return version;
            }
        }
    }
}
