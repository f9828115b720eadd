/*
 * Wraps instances of the WMI class MSFT_Partition from root\Microsoft\Windows\Storage, exposing
 * the disk number, offset and partition number. Querying, collection wrapping and class checking
 * follow the same steps as Disk. GetInstances builds a SELECT over MSFT_Partition, and
 * PartitionCollection hands out a fresh Partition for each enumerated object. The constructor
 * rejects any object that is neither MSFT_Partition nor derived from it.
 */
using System;
using System.Management;
using System.ComponentModel;
namespace MelsaRa.SafeErase.FunctionNano
{
	// Info: Provides 表示 分区 对象。
	// Namespace: root\Microsoft\Windows\Storage
	public class Partition : System.ComponentModel.Component
	{
		// Private property to hold the name of the WMI class.
		private static string CreatedClassName = "MSFT_Partition";

		// Private property to hold the WMI namespace scope.
		private static ManagementScope statMgmtScope = null;

		private ManagementObject PrivateLateBoundObject;
		private ManagementBaseObject curObj;

		public Partition(ManagementObject theObject)
		{
			// The check reads ManagementClassName before curObj is assigned, so it compares
			// against the constant MSFT_Partition.
			if (CheckIfProperClass(theObject) == true) {
				PrivateLateBoundObject = theObject;
				curObj = PrivateLateBoundObject;
			}
			else {
				// A null object, or one of another class, fails the check and raises
				// ArgumentException.
				throw new System.ArgumentException("Der Klassenname stimmt nicht überein.");
			}
		}

		/// <summary>
		/// Returns the wrapped object's __CLASS value, or MSFT_Partition when there is no object,
		/// no class path, or a null or empty class name.
		/// </summary>
		public string ManagementClassName {
			get {
				string strRet = CreatedClassName;
				if ((curObj != null)) {
					if ((curObj.ClassPath != null)) {
						strRet = ((string)(curObj["__CLASS"]));
						if (((strRet == null) 
									|| (strRet == string.Empty))) {
							strRet = CreatedClassName;
						}
					}
				}
				return strRet;
			}
		}

		// DiskNumber 属性
		public uint DiskNumber {
			get {
				// A null WMI value is reported as 0; for example, a missing DiskNumber reads the
				// same as disk 0.
				if ((curObj["DiskNumber"] == null)) {
					return Convert.ToUInt32(0);
				}
				return ((uint)(curObj["DiskNumber"]));
			}
		}

		// Offset 属性
		public ulong Offset {
			get {
				// The value is unboxed directly to ulong, so the WMI property must hold a UInt64;
				// a value of another boxed type makes the cast throw InvalidCastException.
				if ((curObj["Offset"] == null)) {
					return Convert.ToUInt64(0);
				}
				return ((ulong)(curObj["Offset"]));
			}
		}

		// PartitionNumber 属性
		public uint PartitionNumber {
			get {
				if ((curObj["PartitionNumber"] == null)) {
					return Convert.ToUInt32(0);
				}
				return ((uint)(curObj["PartitionNumber"]));
			}
		}

		/// <summary>
		/// Compares first against the object's own __CLASS, then against each entry of
		/// __DERIVATION, case-insensitively in the invariant culture. A null object yields false.
		/// </summary>
		private bool CheckIfProperClass(ManagementBaseObject theObj)
		{
			if (((theObj != null) 
						&& (string.Compare(((string)(theObj["__CLASS"])), ManagementClassName, true, System.Globalization.CultureInfo.InvariantCulture) == 0))) {
				return true;
			}
			else {
				System.Array parentClasses;
				parentClasses = ((System.Array)(theObj?["__DERIVATION"]));
				if ((parentClasses != null)) {
					int i = 0;
					for (i = 0; (i < parentClasses.Length); i = (i + 1)) {
						if ((string.Compare(((string)(parentClasses.GetValue(i))), ManagementClassName, true, System.Globalization.CultureInfo.InvariantCulture) == 0)) {
							return true;
						}
					}
				}
			}
			return false;
		}

		public static Partition.PartitionCollection GetInstances()
		{
			return GetInstances(null, null, null);
		}

		/// <summary>
		/// A null scope is replaced by statMgmtScope when that holds one, otherwise by a new scope
		/// on the storage namespace. For example, the condition "DiskNumber = 0" limits the query
		/// to partitions on disk 0.
		/// </summary>
		public static Partition.PartitionCollection GetInstances(ManagementScope mgmtScope, string condition, string[] selectedProperties)
		{
			if ((mgmtScope == null)) {
				if ((statMgmtScope == null)) {
					mgmtScope = new ManagementScope();
					mgmtScope.Path.NamespacePath = "root\\Microsoft\\Windows\\Storage";
				}
				else {
					mgmtScope = statMgmtScope;
				}
			}
			ManagementObjectSearcher ObjectSearcher = new ManagementObjectSearcher(mgmtScope, new SelectQuery("MSFT_Partition", condition, selectedProperties));
			EnumerationOptions enumOptions = new EnumerationOptions();
			enumOptions.EnsureLocatable = true;
			ObjectSearcher.Options = enumOptions;
			return (new Partition.PartitionCollection(ObjectSearcher.Get()));
		}

		public class PartitionCollection : object, System.Collections.ICollection
		{
			private ManagementObjectCollection privColObj;

			public PartitionCollection(ManagementObjectCollection objCollection)
			{
				privColObj = objCollection;
			}

			public virtual int Count {
				get { return privColObj.Count; }
			}

			public virtual bool IsSynchronized {
				get { return privColObj.IsSynchronized; }
			}

			public virtual object SyncRoot {
				get { return this; }
			}

			/// <summary>
			/// Copies the raw objects starting at index, then rewrites every array slot from 0
			/// onward with a Partition wrapper.
			/// </summary>
			public virtual void CopyTo(System.Array array, int index)
			{
				privColObj.CopyTo(array, index);
				int i = 0;
				for (i = 0; (i < array.Length); i = (i + 1)) {
					array.SetValue(new Partition(((ManagementObject)(array.GetValue(i)))), i);
				}
			}

			public virtual System.Collections.IEnumerator GetEnumerator()
			{
				return new Partition.PartitionCollection.PartitionEnumerator(privColObj.GetEnumerator());
			}

			public class PartitionEnumerator : object, System.Collections.IEnumerator
			{
				private ManagementObjectCollection.ManagementObjectEnumerator privObjEnum;

				public PartitionEnumerator(ManagementObjectCollection.ManagementObjectEnumerator objEnum)
				{
					privObjEnum = objEnum;
				}

				/// <summary>
				/// Builds a new Partition on each read of Current.
				/// </summary>
				public virtual object Current {
					get { return new Partition(((ManagementObject)(privObjEnum.Current))); }
				}

				public virtual bool MoveNext()
				{
					return privObjEnum.MoveNext();
				}

				public virtual void Reset()
				{
					privObjEnum.Reset();
				}
			}
		}
	}
}
