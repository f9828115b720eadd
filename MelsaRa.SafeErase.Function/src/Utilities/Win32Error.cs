namespace MelsaRa.SafeErase.Function.Utilities;

/// <summary>
/// The Win32 error codes the erase commands tell apart in the engine's callbacks (winerror.h).
/// </summary>
public enum ERROR : uint
{
  ERROR_FILE_NOT_FOUND = 2,
  ERROR_PATH_NOT_FOUND = 3,
  ERROR_SHARING_VIOLATION = 32
}
