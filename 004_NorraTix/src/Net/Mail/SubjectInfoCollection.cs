/*
 * Holds a fixed list of SubjectInfo objects that a constructor fills once, in enumeration order,
 * from either CMS recipient infos or signer infos; nothing is added afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using NorraTix.Security.Cryptography.Pkcs;

namespace NorraTix.Net.Mail {
	[Serializable()]
	internal class SubjectInfoCollection : ICollection, IEnumerable<SubjectInfo> {
		private readonly ArrayList _list;

		internal SubjectInfoCollection() {
			_list = new ArrayList();
		}

		internal SubjectInfoCollection(CmsPkcsRecipientInfoCollection recipients)
			: this() {
			foreach (CmsPkcsRecipientInfo recipient in recipients) {
				_list.Add(new SubjectInfo(recipient));
			}
		}

		internal SubjectInfoCollection(CmsPkcsSignerInfoCollection signers)
			: this() {
			foreach (CmsPkcsSignerInfo signer in signers) {
				_list.Add(new SubjectInfo(signer));
			}
		}

		/// <summary>
		/// Goes through the explicit ICollection.CopyTo, which copies straight from the backing
		/// ArrayList.
		/// </summary>
		public void CopyTo(SubjectInfo[] array, int index) {
			((ICollection)this).CopyTo(array, index);
		}

		public IEnumerator GetEnumerator() {
			return _list.GetEnumerator();
		}

		IEnumerator<SubjectInfo> IEnumerable<SubjectInfo>.GetEnumerator() {
			// The typed enumerator is built on the untyped ArrayList enumerator returned by
			// GetEnumerator.
			return NorraTix.Collections.EnumHelper.ToEnumerator<SubjectInfo>(GetEnumerator());
		}

		void ICollection.CopyTo(Array array, int index) {
			_list.CopyTo(array, index);
		}

		public int Count {
			get { return _list.Count; }
		}

		public bool IsSynchronized {
			get { return false; }
		}

		public SubjectInfo this[int index] {
			// An index outside 0 to Count-1 makes the ArrayList throw ArgumentOutOfRangeException.
			get { return (SubjectInfo)_list[index]; }
		}

		public object SyncRoot {
			get { return _list.SyncRoot; }
		}
	}
}
