using System.Collections.Generic;
using System.IO;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.Function.Utilities.FileSystem
{
    public class DirectoryHelper
    {
        /// <summary>
        /// A plain folder yields one folder item with its size. A reparse point asks the user
        /// first. Abort and the left button both return an empty array, since neither adds
        /// anything.
        /// </summary>
        public static EraseTarget[] ResolveDirectoryToEraseTargets(DirectoryInfo directory)
        {
            var result = new List<EraseTarget>();

            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                var args = new MessageChannel.QuestionEventArgs(
                    new MessageChannel.QuestionParameter()
                    {
                    ButtonLeftText = Strings.DeleteReparsePoint,
                    ButtonLeftResult = Strings.No,
                    ButtonLeftResultChar = Strings.DeleteReparsePointAbbreviaton[0],
                    ButtonMiddleText = Strings.DeleteReparsePointTarget,
                    ButtonMiddleResultChar = Strings.DeleteReparsePointTargetAbbreviation[0],
                    ButtonMiddleResult = Strings.Yes,
                    ButtonRightText = Strings.DeleteReparsePointAbort,
                    ButtonRightResultChar = Strings.DeleteReparsePointAbortAbbreviation[0],
                    ButtonRightResult = Strings.Abort,
                    MessageText = Strings.DeleteReparsePointQuestion,
                    Caption = Strings.DeleteReparsePointQuestionCaption,
                    UseLargeButtons = true
                }
            );                

                MessageChannel.SendQuestionEvent(args, true);

                // The answer is read back from shared MessageChannel state after the question was
                // sent.
                if (MessageChannel.PressedButtonResult == Strings.Abort)
                    return result.ToArray();
                if (MessageChannel.PressedButtonResult == Strings.Yes)
                {
                    var resp = new ReparsePointHelper(directory.ToString());
                    // For a mount point every file below the target is listed on its own. Any
                    // other reparse point yields its target as a single folder item with its size.
                    if (resp.Tag == ReparsePointHelper.TagType.MountPoint)
                    {
                        foreach (var item in Helper.GetFilesOfFoldersRecursive(resp.ToString(), true, true))
                        {
                            result.Add(item);
                        }
                    }
                    else
                    {
                        var tmpXmlfso = new FolderTarget(resp.ToString(), false)
                        {
                            Size = Helper.GetDirectorySize(resp.ToString(), false)
                        };
                        result.Add(tmpXmlfso);
                    }
                }
            }
            else
            {
                var foundDirectoryXmlFso = new FolderTarget(directory.FullName, false)
                {
                    Size = Helper.GetDirectorySize(directory.FullName, false)
                };
                result.Add(foundDirectoryXmlFso);
            }
            return result.ToArray();
        }
    }
}
