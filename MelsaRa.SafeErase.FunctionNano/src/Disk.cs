/*
 * Wraps instances of the WMI class MSFT_Disk from root\Microsoft\Windows\Storage as typed objects.
 * GetInstances runs a SelectQuery in that namespace and wraps the result in DiskCollection. Its
 * enumerator builds a new Disk for each ManagementObject as it is read. Each Disk checks in its
 * constructor that the object is MSFT_Disk or derives from it. Property getters read the stored
 * object on every call, and missing numeric values are reported as 0.
 */
using System;
using System.Management;
using System.ComponentModel;
namespace MelsaRa.SafeErase.FunctionNano
{
	//功能: 设置 磁盘相关管理操作的方法集合。
	// Namespace: root\Microsoft\Windows\Storage
	public class Disk : System.ComponentModel.Component
	{
		// Private property to hold the name of the WMI class.
		private static string CreatedClassName = "MSFT_Disk";

		// Private property to hold the WMI namespace scope.
		private static ManagementScope statMgmtScope = null;

		/// <summary>
		/// Assigned only after the class check passes; curObj refers to the same object.
		/// </summary>
		private ManagementObject PrivateLateBoundObject;
		private ManagementBaseObject curObj;

		public Disk(ManagementObject theObject)
		{
			// CheckIfProperClass runs before curObj is set, so ManagementClassName falls back to
			// the constant MSFT_Disk during the check.
			if (CheckIfProperClass(theObject) == true) {
				PrivateLateBoundObject = theObject;
				curObj = PrivateLateBoundObject;
			}
			else {
				throw new System.ArgumentException("Der Klassenname stimmt nicht überein.");
			}
		}

		/// <summary>
		/// Returns the wrapped object's __CLASS value, or MSFT_Disk when there is no object yet, no
		/// class path, or a null or empty class name.
		/// </summary>
		public string ManagementClassName {
			get {
				string strRet = CreatedClassName;
				if ((curObj != null)) {
					if ((curObj.ClassPath != null)) {
						strRet = ((string)(curObj["__CLASS"]));
						if (((strRet == null) || (strRet == string.Empty))) {
							strRet = CreatedClassName;
						}
					}
				}
				return strRet;
			}
		}

		// Guid 属性
		public string Guid {
			// Unlike Number and Signature, this returns null when the value is absent.
			get { return ((string)(curObj["Guid"])); }
		}

		// Number 属性
		public uint Number {
			get {
				// A null WMI value is reported as 0, the same as a real 0.
				if ((curObj["Number"] == null)) {
					return Convert.ToUInt32(0);
				}
				return ((uint)(curObj["Number"]));
			}
		}

		// Signature 属性
		public uint Signature {
			get {
				if ((curObj["Signature"] == null)) {
					return Convert.ToUInt32(0);
				}
				return ((uint)(curObj["Signature"]));
			}
		}

		/// <summary>
		/// Matches first on the object's own __CLASS, then on each name in its __DERIVATION array,
		/// comparing case-insensitively in the invariant culture. A null object reaches neither
		/// match and yields false.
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

		public static Disk.DiskCollection GetInstances()
		{
			return GetInstances(null, null, null);
		}

		/// <summary>
		/// A null scope is replaced by statMgmtScope when that holds one; otherwise a new scope on
		/// the storage namespace is used. The condition and selectedProperties go straight into the
		/// SELECT; null for both returns every MSFT_Disk instance with all properties.
		/// </summary>
		public static Disk.DiskCollection GetInstances(ManagementScope mgmtScope, string condition, string[] selectedProperties)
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
			ManagementObjectSearcher ObjectSearcher = new ManagementObjectSearcher(mgmtScope, new SelectQuery("MSFT_Disk", condition, selectedProperties));
			EnumerationOptions enumOptions = new EnumerationOptions();
			// EnsureLocatable asks WMI to return objects that carry enough key information to be
			// located again.
			enumOptions.EnsureLocatable = true;
			ObjectSearcher.Options = enumOptions;
			return (new Disk.DiskCollection(ObjectSearcher.Get()));
		}

		public class DiskCollection : object, System.Collections.ICollection
		{
			private ManagementObjectCollection privColObj;

			public DiskCollection(ManagementObjectCollection objCollection)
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
			/// Copies the raw ManagementObjects into the array starting at index, then replaces
			/// every element of the array, counting from slot 0, with a Disk wrapper.
			/// </summary>
			public virtual void CopyTo(System.Array array, int index)
			{
				privColObj.CopyTo(array, index);
				int i = 0;
				for (i = 0; (i < array.Length); i = (i + 1)) {
					array.SetValue(new Disk(((ManagementObject)(array.GetValue(i)))), i);
				}
			}

			public virtual System.Collections.IEnumerator GetEnumerator()
			{
				return new Disk.DiskCollection.DiskEnumerator(privColObj.GetEnumerator());
			}

			public class DiskEnumerator : object, System.Collections.IEnumerator
			{
				private ManagementObjectCollection.ManagementObjectEnumerator privObjEnum;

				public DiskEnumerator(ManagementObjectCollection.ManagementObjectEnumerator objEnum)
				{
					privObjEnum = objEnum;
				}

				/// <summary>
				/// A new Disk is built on each read of Current, so two reads give two separate
				/// wrappers over the same ManagementObject.
				/// </summary>
				public virtual object Current {
					get { return new Disk(((ManagementObject)(privObjEnum.Current))); }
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
