namespace MelsaRa.SafeErase.Function.Orchestration.Commands;

/// <summary>
/// The SHEmptyRecycleBin flags (taken from 008's DeleteTrash, named as 003's DeleteTrash calls them).
/// </summary>
[Flags]
internal enum RecycleFlag : uint
{
	NoConfirmation = 0x00000001,
	NoProgressUI = 0x00000002,
	NoSound = 0x00000004
}
