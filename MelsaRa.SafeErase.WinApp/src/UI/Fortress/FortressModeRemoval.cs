using System;
using System.IO;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Configuration.Settings;
using MelsaRa.Shared.WinRE;

namespace MelsaRa.SafeErase.WinApp.UI.Fortress
{
    /// <summary>
    /// Removal of the offline integration — automatically on an uninstall and from the
    /// Fortress Mode dialog (Customize > Revert changes).
    /// </summary>
    public static class FortressModeRemoval
    {
        /// <summary>
        /// Removes the offline integration from this computer using the current registration.
        /// </summary>
        /// <returns><c>true</c> if the payload was removed.</returns>
        public static bool Remove()
        {
            // Returns false when no boot entry was removed for an existing registration, even if
            // the payload is gone; a missing or blank identifier counts as success once the
            // payload directory is gone.
            return RemoveArtefacts(FortressRegistration.ForThisComputer().Identifier);
        }

        /// <summary>
        /// Removes the offline integration during an uninstall — also when the per-user
        /// registration is missing or belongs to a different OS installation on a multi-boot.
        /// </summary>
        public static void RemoveForUninstall()
        {
            try
            {
                var configFile = MelsaRa.SafeErase.Function.Configuration.SharedConfig.GlobalSettings.GetConfigFilename();
                GlobalSettings? config = null;

                if (!File.Exists(configFile))
                {
                    Internals.Log?.Info("FortressModeRemoval: no global configuration.");
                }
                else
                {
                    config = GlobalSettings.Load(configFile);
                    if (config == null)
                    {
                        Internals.Log?.Info("FortressModeRemoval: global configuration could not be read.");
                    }
                }

                // The per-computer registration wins; the machine-wide value is only a fallback,
                // so an uninstall still finds the boot entry when this computer's registration is
                // missing.
                var identifier = FortressRegistration.ForThisComputer().Identifier ?? config?.ExclusiveModeIdentifier;
                // The result is ignored on purpose here: an uninstall goes on clearing the flags
                // even when removal is incomplete.
                RemoveArtefacts(identifier);

                // Clear the machine flags (DetectedOnOSInstallationId, BitLockerProtected) rather
                // than relying on the uninstaller to delete the shared program data directory:
                // OpenPacker would keep the same Shared directory, and it would otherwise retain
                // emergency-eraser flags that no longer apply to the new operating system.
                if (config != null)
                {
                    // Runs only when the configuration was read; when the file is missing or
                    // unreadable there are no flags to clear and nothing is written.
                    MelsaRa.SafeErase.Function.Configuration.FortressModeDetection.Forget(config);
                    config.Save(true);
                }
            }
            catch (Exception ex)
            {
                // Every failure is only logged, so an uninstall is never stopped by this cleanup.
                Internals.Log?.Error("FortressModeRemoval.RemoveForUninstall: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the boot entry for the given identifier (when there is one) and the payload
        /// directory, and reports whether Fortress Mode is gone: either the boot entry was
        /// removed, or no entry existed for this identifier — in which case a stale payload
        /// must not be left behind just because Fortress Mode was never registered here.
        /// </summary>
        private static bool RemoveArtefacts(string? exclusiveModeIdentifier)
        {
            // Resolved outside the try block, so an exception here escapes to the caller instead
            // of being turned into false.
            var payloadDirectory = WinRE.GetProductPayloadDirectory(MelsaRa.SafeErase.Function.Configuration.SharedGlobals.ProductShort);

            try
            {
                var bootEntryRemoved = WinRE.RemoveBootEnvironment(exclusiveModeIdentifier, MelsaRa.SafeErase.Function.Configuration.SharedGlobals.ProductShort);
                // Checked after the removal call rather than taken from its result, so a directory
                // that was already absent also counts as removed.
                var payloadGone = !Directory.Exists(payloadDirectory);
                Internals.Log?.Info("FortressModeRemoval: boot entry removed: " + bootEntryRemoved + ", payload removed: " + payloadGone + " (" + payloadDirectory + ")");

                // With a blank identifier there is no boot entry to remove, so only the payload
                // decides; otherwise both must be gone.
                return payloadGone && (bootEntryRemoved || string.IsNullOrWhiteSpace(exclusiveModeIdentifier));
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("FortressModeRemoval: removing Fortress Mode failed — " + ex.Message);
                return false;
            }
        }
    }
}
