/*
 * Keeps header values of one item type in an ArrayList and is itself written as a header through
 * the subclass's Encode. Add, AddRange and the indexer setter go through Check. The serialization
 * pair stores the item type by assembly-qualified name and the items as an array, and Clone gives
 * the copy its own list.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using NorraTix.Net.Mime.Headers;

namespace NorraTix.Net.Mail {
    /// <summary>
    /// A type-checked list of header values that is itself a header value.
    /// </summary>
    [Serializable]
    public abstract class MailHeaderValueCollection : IEnumerable, ISerializable, IMailHeader {
        private readonly Type _itemType;
        /// <summary>
        /// Not readonly because Clone replaces it on the copy.
        /// </summary>
        private ArrayList _list = new ArrayList();

        protected MailHeaderValueCollection(Type itemType) {
            _itemType = itemType;
        }

        protected MailHeaderValueCollection(SerializationInfo info, StreamingContext context) {
            if (info == null) {
                throw new ArgumentNullException("info");
            }
            // Items read back are added straight to the list, without Check.
            _itemType = Type.GetType(info.GetString("itemType"));
            object[] items = (object[])info.GetValue("items", typeof(object[]));
            _list.AddRange(items);
        }

        /// <summary>
        /// Gets the number of items.
        /// </summary>
        public int Count {
            get { return _list.Count; }
        }

        protected object this[int index] {
            get { return _list[index]; }
            set {
                Check(value);
                _list[index] = value;
            }
        }

        /// <summary>
        /// Returns the index at which the value was stored.
        /// </summary>
        protected int Add(object value) {
            Check(value);
            return _list.Add(value);
        }

        /// <summary>
        /// Appends every item of another collection of the same item type.
        /// </summary>
        public void AddRange(MailHeaderValueCollection values) {
            if (values == null) {
                throw new ArgumentNullException("values");
            }
            // Each value passes through Add, so a value of the wrong type throws ArgumentException
            // after the earlier ones have already been appended.
            foreach (object value in values._list) {
                Add(value);
            }
        }

        /// <summary>
        /// Removes the item at the specified index.
        /// </summary>
        public void RemoveAt(int index) {
            _list.RemoveAt(index);
        }

        protected void CopyTo(Array array, int index) {
            _list.CopyTo(array, index);
        }

        /// <summary>
        /// Returns an enumerator over the items.
        /// </summary>
        public IEnumerator GetEnumerator() {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Writes the header value.
        /// </summary>
        public abstract void Encode(TextWriter writer);

        IMailHeader IMailHeader.Clone() {
            // MemberwiseClone alone would share _list with the original. The copy gets a new list
            // in which each IMailHeader item is cloned and any other item is shared by reference.
            MailHeaderValueCollection clone = (MailHeaderValueCollection)MemberwiseClone();
            clone._list = new ArrayList(_list.Count);
            foreach (object item in _list) {
                IMailHeader header = item as IMailHeader;
                clone._list.Add(header == null ? item : header.Clone());
            }
            return clone;
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
            if (info == null) {
                throw new ArgumentNullException("info");
            }
            // The item type is stored by name, so the constructor above can resolve it with
            // Type.GetType.
            info.AddValue("itemType", _itemType.AssemblyQualifiedName);
            info.AddValue("items", _list.ToArray());
        }

        /// <summary>
        /// Rejects null and any value that is neither of the item type nor of a type derived from
        /// it.
        /// </summary>
        private void Check(object value) {
            if (value == null) {
                throw new ArgumentNullException("value");
            }
            if (!_itemType.IsInstanceOfType(value)) {
                throw new ArgumentException("Invalid value type.", "value");
            }
        }
    }
}
