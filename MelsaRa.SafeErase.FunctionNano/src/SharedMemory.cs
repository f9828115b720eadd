/*
 * Reads a command and a list of paths from shared memory through ManagedMethods and turns them
 * into a ready-to-run task. GetActionToDoFromSharedMem maps the numeric command to a task
 * singleton. ReadFromSharedMemory then adds the shared file list to that task's user selection,
 * using the reparse-point-checking overload for DeleteFilesFoldersTask.
 */
using System;

namespace MelsaRa.SafeErase.FunctionNano
{
    public class SharedMemory
    {
        static BaseTask GetActionToDoFromSharedMem()
        {
            int command = ManagedMethods.GetSharedMemoryCommand();
            // 0 means no command was provided. It is logged and raised as ArgumentNullException,
            // as is any number outside 1 to 5 in the default case.
            if (command == 0)
            {
                ServiceInterface.WriteToLog("Shared Memory Command not provided");
                throw new ArgumentNullException("Shared Memory Command not provided");
            }
            ServiceInterface.WriteToLog(string.Format("Got SharedCommand: {0}", command));
            switch (command)
            {
                case 1:
                    return DeleteFilesFoldersTask.Instance;
                case 2:
                    return DeleteRecyclerTask.Instance;
                case 3:
                    return DiskEraseTask.Instance;
                case 4:
                    return FreeSpaceWipingTask.Instance;
                case 5:
                    // For command 5, the move target is also read from shared memory and stored on
                    // the task before the task is returned.
                    if (SecureMoveTask.Instance!=null)
                    {
                        SecureMoveTask.Instance.TargetForFileMove = ManagedMethods.GetMoveTarget();
                        ServiceInterface.WriteToLog("Move Target: " + SecureMoveTask.Instance.TargetForFileMove);
                    }
                    return SecureMoveTask.Instance;
                default:
                    throw new ArgumentNullException(string.Format("No command with id {0} found",command));
            }
        }
        public static BaseTask ReadFromSharedMemory()
        {
            BaseTask rs = GetActionToDoFromSharedMem();
            // For DeleteFilesFoldersTask, the overload with true replaces each existing folder by
            // its resolved entries before adding. Other tasks receive the plain paths through the
            // virtual method.
            if(rs is DeleteFilesFoldersTask)
            {
                DeleteFilesFoldersTask.Instance?.AddObjectNamesToSelectedObjects(ManagedMethods.GetSharedMemoryFileList(),true);
            }
            else
            {
                rs?.AddObjectNamesToSelectedObjects(ManagedMethods.GetSharedMemoryFileList());
            }
           
            
            return rs;
        }
    }
}
