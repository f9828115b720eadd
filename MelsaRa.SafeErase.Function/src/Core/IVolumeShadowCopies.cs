namespace MelsaRa.SafeErase.Function.Core;

/// <summary>
/// The shadow copies (snapshots) of one volume, given by its path.
/// </summary>
public interface IVolumeShadowCopies
{
  IReadOnlyList<ShadowCopyInfo> List(string volumePath);

  int Count(string volumePath);

  int Delete(string volumePath);
}
