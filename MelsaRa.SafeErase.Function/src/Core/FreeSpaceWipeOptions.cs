/*
 * Settings for a free-space wipe: which areas to overwrite, optional callbacks and a shadow-copy
 * service. Only WipeFreeSpace is on by default.
 */
using System.Collections.Generic;

namespace MelsaRa.SafeErase.Function.Core;

public class FreeSpaceWipeOptions
{
  public bool WipeFreeSpace { get; set; } = true;
  public bool WipeClusterTips { get; set; }
  public bool WipeFileSystemRecords { get; set; }
  public bool AdvancedWiping { get; set; }
  public Func<string, string> TrimFreeSpace { get; set; }
  public Action<IReadOnlyList<string>> LastPassFilled { get; set; }
  public IVolumeShadowCopies ShadowCopies { get; set; }
  public bool DeleteShadowCopies { get; set; }
}
