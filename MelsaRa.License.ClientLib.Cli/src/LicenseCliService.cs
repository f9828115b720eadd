/*
 * Turns each CLI command into calls on an ILicenseOperations object and folds the outcome into a
 * CommandResult with success, a user message and an exit code. Blank arguments are rejected before
 * any operation runs, and every command catches any exception and returns it as an error result
 * instead of letting it escape. Status builds its text from GetStatusInfo, which copies the
 * operation properties into a LicenseStatusInfo snapshot.
 */
using System;

namespace MelsaRa.License.ClientLib.Cli;

/// <summary>
/// Result of a command execution, carrying both the exit code
/// and a user-facing message.
/// </summary>
public class CommandResult
{
    public bool Success { get; }
    public string Message { get; }
    public int ExitCode { get; }

    /// <summary>
    /// The constructor is private, so results come only from Ok, which always pairs success with
    /// exit code 0, or from Error, which defaults to exit code 1.
    /// </summary>
    private CommandResult(bool success, string message, int exitCode)
    {
        Success = success;
        Message = message;
        ExitCode = exitCode;
    }

    public static CommandResult Ok(string message) => new(true, message, 0);
    public static CommandResult Error(string message, int exitCode = 1) => new(false, message, exitCode);
}

/// <summary>
/// Testable core logic for the License CLI. Works with an <see cref="ILicenseOperations"/>
/// abstraction so that unit tests can inject a fake without touching the real licensing API.
/// </summary>
public class LicenseCliService
{
    private readonly ILicenseOperations _operations;

    public LicenseCliService(ILicenseOperations operations)
    {
        // A null operations object is rejected here, so the command methods never check it again.
        _operations = operations ?? throw new ArgumentNullException(nameof(operations));
    }

    /// <summary>
    /// Activates the license with the given serial number.
    /// </summary>
    public CommandResult Activate(string serialNumber)
    {
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return CommandResult.Error("Serial number is required.");
        }

        try
        {
            // The serial is handed over before CheckLicense, and validity is read only after the
            // check has run.
            _operations.SetLicenseEntered(serialNumber);
            _operations.CheckLicense();

            if (_operations.IsLicenseValid)
            {
                var formatted = _operations.GetSerialNumberWithDashes();
                return CommandResult.Ok($"License activated successfully: {formatted}");
            }

            // The check can finish without throwing yet leave the license invalid; that case is
            // reported here as an error with exit code 1.
            return CommandResult.Error("License activation failed. The serial number may be invalid or has reached its activation limit.");
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"License activation error: {ex.Message}");
        }
    }

    /// <summary>
    /// Validates the currently stored license.
    /// </summary>
    public CommandResult Validate()
    {
        try
        {
            // Unlike Activate, nothing is entered first; the check runs on whatever the operations
            // object already holds.
            _operations.ValidateLicense();

            if (_operations.IsLicenseValid)
            {
                var formatted = _operations.GetSerialNumberWithDashes();
                return CommandResult.Ok($"License is valid: {formatted}");
            }

            return CommandResult.Error("License validation failed. No valid license found.");
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"License validation error: {ex.Message}");
        }
    }

    /// <summary>
    /// Revokes (deactivates and deletes) the currently stored license.
    /// </summary>
    public CommandResult Revoke()
    {
        // With no license RevokeLicense is never called; otherwise success is reported whenever
        // RevokeLicense returns without throwing.
        if (!_operations.LicenseExists)
        {
            return CommandResult.Error("No license to revoke.");
        }

        try
        {
            _operations.RevokeLicense();
            return CommandResult.Ok("License revoked successfully.");
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"License revocation error: {ex.Message}");
        }
    }

    /// <summary>
    /// Registers (associates) a license with an email address.
    /// </summary>
    public CommandResult Register(string serialNumber, string email)
    {
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            return CommandResult.Error("Serial number is required.");
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            return CommandResult.Error("Email address is required.");
        }

        try
        {
            // Both values are handed over before RegisterLicense; success means only that the call
            // did not throw, as no validity is read afterwards.
            _operations.SetLicenseEntered(serialNumber);
            _operations.SetEmailEntered(email);
            _operations.RegisterLicense();
            return CommandResult.Ok("License registered successfully.");
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"License registration error: {ex.Message}");
        }
    }

    /// <summary>
    /// Gets the current license status.
    /// </summary>
    public CommandResult Status()
    {
        try
        {
            var info = GetStatusInfo();

            if (!info.LicenseExists)
            {
                return CommandResult.Ok("No license installed.");
            }

            var validText = info.IsValid ? "Valid" : "Invalid";
            var typeText = info.IsTrial ? "Trial" : "Full";
            // Only reached when a license exists, yet the serial can still come back empty and
            // then prints as "(none)".
            var serialText = !string.IsNullOrEmpty(info.SerialNumber) ? info.SerialNumber : "(none)";

            var output = $"Status: {validText}\nType: {typeText}\nSerial: {serialText}";

            if (info.IsTrial)
            {
                output += $"\nTrial days left: {info.TrialDaysLeft}";
            }

            // A present but invalid license returns the same multi-line report as an Error, so the
            // exit code is 1 and WriteResult sends it to stderr with the "Error: " prefix.
            return info.IsValid
                ? CommandResult.Ok(output)
                : CommandResult.Error(output);
        }
        catch (Exception ex)
        {
            return CommandResult.Error($"Error retrieving license status: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns structured status information about the license.
    /// </summary>
    public LicenseStatusInfo GetStatusInfo()
    {
        // IsTrial, SerialNumber and TrialDaysLeft are guarded by LicenseExists, so without a
        // license those calls are never made and the fields stay false, empty and 0; IsValid is
        // read unguarded.
        return new LicenseStatusInfo
        {
            LicenseExists = _operations.LicenseExists,
            IsValid = _operations.IsLicenseValid,
            IsTrial = _operations.LicenseExists && _operations.IsTrial,
            SerialNumber = _operations.LicenseExists ? _operations.GetSerialNumberWithDashes() : string.Empty,
            TrialDaysLeft = _operations.LicenseExists && _operations.IsTrial ? _operations.GetTrialDaysLeft() : 0
        };
    }
}

/// <summary>
/// DTO carrying license status information.
/// </summary>
public class LicenseStatusInfo
{
    public bool LicenseExists { get; set; }
    public bool IsValid { get; set; }
    public bool IsTrial { get; set; }
    public int TrialDaysLeft { get; set; }
    public string SerialNumber { get; set; } = string.Empty;
}
