/*
 * Receives each progress event; returning false during a write pass cancels that wipe.
 */
namespace MelsaRa.SafeErase.Function.Core;

public delegate bool EraseProgressCallback(EraseProgressData data);
