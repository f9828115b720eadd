using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem;

/// <summary>
/// Turns a folder the user chose into the erase targets it stands for (004's DirectoryHelper,
/// on the erase-target model). Issue "Privacy traces" joins the rest of 004's copy: the question
/// for a folder that is a reparse point; until then such a folder throws and its caller keeps
/// the path as it is.
/// </summary>
public class DirectoryHelper
{
    public static EraseTarget[] ResolveDirectoryToEraseTargets(DirectoryInfo directory)
    {
        if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new NotSupportedException("Reparse point question: issue \"Privacy traces\"");

        return [new FolderTarget(directory.FullName, false) { Size = CommonUtilities.GetDirectorySize(directory.FullName, false) }];
    }
}
