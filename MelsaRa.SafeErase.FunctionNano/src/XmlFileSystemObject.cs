using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
namespace MelsaRa.SafeErase.FunctionNano
{
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class XmlFileSystemObject
    {
        public string ObjectPath { get; set; }
        public XmlFileSystemObjectType ObjectType { get; set; }
        public bool DoNotDeleteRoot { get; set; }
        public long Size { get; set; }
        public string ReadableSizeString { get; set; }
        public string ObjectName
        {
            get
            {
                if (ObjectType == XmlFileSystemObjectType.Disk)
                {
                    return DiskName ?? string.Empty;
                }
                else
                {
                    var objectName = (string.IsNullOrEmpty(VolumeName) ? VolumeLetter : (string.IsNullOrEmpty(VolumeLetter) ? VolumeName : string.Format("{0} ({1})", VolumeName, VolumeLetter)));
                    return objectName ?? string.Empty;
                }
            }
        }
        public string VolumeLetter
        {
            get
            {
                return (ObjectMnemonicName != null && ObjectMnemonicName.Length > 2) ? ObjectMnemonicName.Substring(0, 2) : ObjectMnemonicName ?? string.Empty;
            }
        }
        public string DiskName { get; set; }
        public string VolumeName { get; set; }
        public long StartCluster { get; set; }
        public int DriveNumber { get; set; }
        public int RegionNumber { get; set; }
        public bool ObjectIsDisabled { get; set; }
        public string FileSystem { get; set; }
        public bool IsSystemDrive { get; set; }
        public bool IsActiv { get; set; }
        public bool IsPageFileDrive { get; set; }
        public string SerialNumber { get; set; }
        public string VendorName { get; set; }
        public string Revision { get; set; }
        public string ObjectMnemonicName { get; set; }
        public string CommentText { get; set; }
        public int DiskId { get; set; }
        public XmlDiskType DiskType { get; set; }
        public XmlBusType BusType { get; set; }
        public bool IsUneraseable { get; set; }
        public bool IsReparsePoint { get; set; }
        public bool IsOnlyDestructableOffline { get; set; }
        public int RegionId { get; set; }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private void StoreObjectNameFromPath(string path)
        {
            try
            {
                switch (ObjectType)
                {
                    case XmlFileSystemObjectType.Folder:
                        {
                            if (!Directory.Exists(path))
                            {
                                return;
                            }
                            VolumeName = new DirectoryInfo(path).Name;
                            break;
                        }
                    case XmlFileSystemObjectType.File:
                        {
                            if (!File.Exists(path))
                            {
                                return;
                            }
                            VolumeName = new FileInfo(path).Name;
                            break;
                        }
                }
            }
            catch (Exception)
            {
            }
        }


        public XmlFileSystemObject(string objectPath, XmlFileSystemObjectType objectType)
        {
            this.ObjectPath = objectPath;
            this.ObjectType = objectType;
            this.StoreObjectNameFromPath(objectPath);
        }
        public XmlFileSystemObject(string objectPath, XmlFileSystemObjectType objectType, long size)
        {
            this.Size = size;
            this.ObjectPath = objectPath;
            this.ObjectType = objectType;
            this.StoreObjectNameFromPath(objectPath);
        }
        public XmlFileSystemObject(string objectPath, XmlFileSystemObjectType objectType, bool doNotDeleteRoot, long size)
        {
            this.Size = size;
            this.ObjectPath = objectPath;
            this.ObjectType = objectType;
            this.DoNotDeleteRoot = doNotDeleteRoot;
            this.StoreObjectNameFromPath(objectPath);
        }
        public XmlFileSystemObject(string objectPath, XmlFileSystemObjectType objectType, bool doNotDeleteRoot)
        {
            this.ObjectPath = objectPath;
            this.ObjectType = objectType;
            this.DoNotDeleteRoot = doNotDeleteRoot;
            this.StoreObjectNameFromPath(objectPath);
        }
        public XmlFileSystemObject()
        {

        }

        public bool ObjectExists
        {
            get
            {
                switch (ObjectType)
                {
                    case XmlFileSystemObjectType.Disk:
                        foreach (XmlFileSystemObject o in ManagedMethods.GetDrivesAndRegions(false, false, false, false))
                        {
                            if (o.Equals(this))
                            {
                                return true;
                            }
                        }
                        break;
                    case XmlFileSystemObjectType.File:
                        return File.Exists(this.ObjectPath);
                    case XmlFileSystemObjectType.Region:
                        foreach (XmlFileSystemObject o in ManagedMethods.GetDrivesAndRegions(false, false, false, false))
                        {
                            if (o.Equals(this))
                            {
                                return true;
                            }
                        }
                        break;
                    case XmlFileSystemObjectType.RegistryKey:
                        return Helper.CheckIfRegKeyExists(this.ObjectPath);
                    case XmlFileSystemObjectType.Folder:
                        return Directory.Exists(this.ObjectPath);
                }
                return false;
            }
        }

        public static string CreateListForSafeEraseEngine(IEnumerable<XmlFileSystemObject> objects, XmlFileSystemObjectType[] typesToInclude)
        {
            Collection<XmlFileSystemObjectType> typesToIncludeCollection = new Collection<XmlFileSystemObjectType>(typesToInclude);
            List<XmlFileSystemObject> listOfAllDrives = ManagedMethods.GetDrivesAndRegions(false, false, false, false);
            StringBuilder returnString = new StringBuilder();
            foreach (var fsObject in objects)
            {
                if (typesToIncludeCollection.Contains(fsObject.ObjectType))
                {
                    ServiceInterface.WriteToLog("processing object " + fsObject.ObjectPath + " " + fsObject.ObjectName);
                    string currentObjectPath = fsObject.ObjectPath;
                    if (fsObject.ObjectType == XmlFileSystemObjectType.RegistryKey)
                    {
                        currentObjectPath = currentObjectPath.Insert(0, "@");
                    }
                    if (fsObject.ObjectType == XmlFileSystemObjectType.Folder && fsObject.IsReparsePoint)
                    {
                        currentObjectPath = currentObjectPath.Insert(0, "\"");
                    }
                    if (fsObject.ObjectType == XmlFileSystemObjectType.Folder)
                    {
                        currentObjectPath = currentObjectPath.Insert(currentObjectPath.Length, "\\");
                    }
                    if (CheckIfObjectIsOnSSD(fsObject, listOfAllDrives))
                    {
                        currentObjectPath = currentObjectPath.Insert(0, "^");
                    }
                    returnString.Append(@"|");
                    returnString.Append(currentObjectPath);
                }
            }
            return returnString.ToString().TrimStart(new Char[] { '|' });
        }

        private static bool CheckIfObjectIsOnSSD(XmlFileSystemObject objectToCheck, IEnumerable<XmlFileSystemObject> listOfAllDrives)
        {
            if (string.IsNullOrEmpty(objectToCheck.ObjectPath))
            {
                return false;
            }
            if (objectToCheck.ObjectType != XmlFileSystemObjectType.File && objectToCheck.ObjectType != XmlFileSystemObjectType.Folder)
            {
                return false;
            }
            foreach (var objectInList in listOfAllDrives)
            {
                if (string.IsNullOrEmpty(objectInList.ObjectMnemonicName))
                {
                    continue;
                }
                bool isRegion = objectInList.ObjectType == XmlFileSystemObjectType.Region;
                bool isSameDriveLetter = objectInList.ObjectMnemonicName[0].ToString().ToUpper().Equals(objectToCheck.ObjectPath[0].ToString().ToUpper());
                bool isSsd = objectInList.DiskType == XmlDiskType.SSD;
                if (isRegion && isSameDriveLetter && isSsd)
                {
                    return true;
                }
            }
            return false;
        }
        public static Collection<XmlFileSystemObject> RetrieveExistingObjects(IEnumerable<XmlFileSystemObject> objectsToResolve)
        {
            Collection<XmlFileSystemObject> each = new Collection<XmlFileSystemObject>();
            if (objectsToResolve != null)
            {
                foreach (var fsObject in objectsToResolve)
                {
                    if (!fsObject.ObjectExists)
                    {
                        ServiceInterface.WriteToLog("object " + fsObject.ObjectPath + " " + fsObject.ObjectName + " is missing!");
                        continue;
                    }
                    each.Add(fsObject);
                }
            }
            return each;
        }
        public bool Contains(XmlFileSystemObject obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ObjectType == XmlFileSystemObjectType.Disk && obj.ObjectType == XmlFileSystemObjectType.Region)
            {
                foreach (XmlFileSystemObject region in ManagedMethods.GetRegionsOfDisk(this.DiskId))
                {
                    if (region.Equals(obj))
                    {
                        return true;
                    }
                }
            }
            if (ObjectType == XmlFileSystemObjectType.Disk && (obj.ObjectType == XmlFileSystemObjectType.File || obj.ObjectType == XmlFileSystemObjectType.Folder))
            {
                foreach (XmlFileSystemObject region in ManagedMethods.GetRegionsOfDisk(this.DiskId))
                {
                    if (region.ObjectMnemonicName.Length > 0 && region.ObjectMnemonicName.Equals(Path.GetPathRoot(obj.ObjectPath)))
                    {
                        return true;
                    }
                }
            }
            if (ObjectType != XmlFileSystemObjectType.Region || (obj.ObjectType != XmlFileSystemObjectType.File && obj.ObjectType != XmlFileSystemObjectType.Folder))
            {
                return false;
            }
            if (ObjectMnemonicName.Length > 0 && ObjectMnemonicName.Equals(Path.GetPathRoot(obj.ObjectPath)))
            {
                return true;
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            XmlFileSystemObject fileSystemObject = obj as XmlFileSystemObject;
            if (fileSystemObject == null)
            {
                return false;
            }
            if (fileSystemObject.ObjectType == XmlFileSystemObjectType.Disk && ObjectType == XmlFileSystemObjectType.Disk)
            {
                return SerialNumber.Equals(fileSystemObject.SerialNumber) && DiskId == fileSystemObject.DiskId;
            }
            if (fileSystemObject.ObjectType == XmlFileSystemObjectType.Region && ObjectType == XmlFileSystemObjectType.Region)
            {
                bool serialsEquals = true;
                if (SerialNumber != null)
                {
                    serialsEquals = SerialNumber.Equals(fileSystemObject.SerialNumber);
                }
                return serialsEquals && StartCluster == fileSystemObject.StartCluster && DiskId == fileSystemObject.DiskId;
            }
            if (fileSystemObject.ObjectType == XmlFileSystemObjectType.File && ObjectType == XmlFileSystemObjectType.File)
            {
                return ObjectPath.Equals(fileSystemObject.ObjectPath);
            }
            if (fileSystemObject.ObjectType == XmlFileSystemObjectType.Folder && ObjectType == XmlFileSystemObjectType.Folder)
            {
                return ObjectPath.Equals(fileSystemObject.ObjectPath);
            }
            return fileSystemObject.ObjectType == XmlFileSystemObjectType.RegistryKey && ObjectType == XmlFileSystemObjectType.RegistryKey && ObjectPath.Equals(fileSystemObject.ObjectPath);
        }
    }

}
