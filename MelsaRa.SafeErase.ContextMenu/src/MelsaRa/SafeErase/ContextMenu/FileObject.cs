namespace MelsaRa.SafeErase.ContextMenu;

using System.IO;
using MelsaRa.SafeErase.FunctionNative.Vanara;

internal class FileObject
{
    internal enum FileObjectType
    {
        File,
        Directory,
        Drive,
        Unknown // mainly used for desktop icons, where shellItemArray is null
    }

    internal static FileObject.FileObjectType GetFileObjectType(IShellItemArray psiItemArray)
    {
        FileObject.FileObjectType iFileObjectType = FileObject.FileObjectType.Unknown;
        // psiItemArray is null (Desktop right-click context menu possibility)        
        try
        {
            // get number of items in the array
            var uCount = psiItemArray.GetCount();

            // An empty array leaves the type as Unknown, which hides the commands.
            for (uint i = 0; i < uCount; ++i)
            {
                // get the shell item at the particular index
                var psi = psiItemArray.GetItemAt(i);

                // get the associated attributes
                var attributes = psi.GetAttributes(SFGAO.SFGAO_STORAGE | SFGAO.SFGAO_FOLDER | SFGAO.SFGAO_STREAM);

                // based on the attributes, we will set the individual flags
                if ((attributes & SFGAO.SFGAO_STORAGE) != 0)
                {
                    // The first item with a matching attribute decides the type of the whole
                    // selection; later items are not checked.
                    iFileObjectType = FileObjectType.Drive;
                    break;
                }
                else if ((attributes & SFGAO.SFGAO_FOLDER) != 0)
                {
                    iFileObjectType = FileObjectType.Directory;
                    break;
                }
                else if ((attributes & SFGAO.SFGAO_STREAM) != 0)
                {
                    iFileObjectType = FileObjectType.File;
                    break;
                }
            }
        }
        catch
        {

        }
        // Any exception, including a call on a null array, is swallowed and returns Unknown.
        return iFileObjectType;
    }
}
