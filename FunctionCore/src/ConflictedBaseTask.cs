/*
 * Collects the conflicts found for one task: its own objects that are involved, and for each other
 * task the objects that clash. Both collections stay null until their first add, so callers must
 * check for null or use HasConflicts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FunctionCore
{
  public class ConflictedBaseTask
  {
    private Collection<XmlFileSystemObject> _sourceConflictedSystemObjects;
    private Dictionary<BaseTask, Collection<XmlFileSystemObject>> _targetsOfConflict;

    /// <summary>
    /// Contains the task that initialized this Conflicted Class.
    /// </summary>
    public BaseTask SourceConflictBaseTask;

    public Collection<XmlFileSystemObject> SourceConflictedSystemObjects
    {
      get { return _sourceConflictedSystemObjects; }
    }

    /// <summary>
    /// Only the target map decides this, so source objects added without any target do not count as
    /// a conflict.
    /// </summary>
    public bool HasConflicts
    {
      get
      {
        if (TargetsOfConflict == null)
          return false;

        return TargetsOfConflict.Count > 0;
      }
    }

    public Dictionary<BaseTask, Collection<XmlFileSystemObject>> TargetsOfConflict
    {
      get { return _targetsOfConflict; }
    }

    public void AddSourceConflictedSystemObject(XmlFileSystemObject objectToAdd)
    {
      if (_sourceConflictedSystemObjects == null)
      {
        _sourceConflictedSystemObjects = new Collection<XmlFileSystemObject>();
      }

      // The collection's equality check skips duplicates, so adding the same object twice keeps
      // one entry.
      if (!_sourceConflictedSystemObjects.Contains(objectToAdd))
      {
        _sourceConflictedSystemObjects.Add(objectToAdd);
      }
    }

    public void AddTargetofConflict(BaseTask taskConflicted, XmlFileSystemObject fileSystemObjectConflicted)
    {
      if (_targetsOfConflict == null)
      {
        _targetsOfConflict = new Dictionary<BaseTask, Collection<XmlFileSystemObject>>();
      }

      // The first object for a task creates that task's collection; later objects for an existing
      // task go through the else branch.
      if (!_targetsOfConflict.ContainsKey(taskConflicted))
      {
        _targetsOfConflict.Add(taskConflicted, new Collection<XmlFileSystemObject> { fileSystemObjectConflicted });
      }
      else
      {
        var isEqualValueInCapturedList = false;
        foreach (var equalCapturedList in
          _targetsOfConflict.Values)
        {
          if (equalCapturedList.Equals(fileSystemObjectConflicted))
          {
            isEqualValueInCapturedList = true;
          }
        }

        if (!isEqualValueInCapturedList)
        {
          _targetsOfConflict[taskConflicted].Add(fileSystemObjectConflicted);
        }
      }
    }
  }
}
