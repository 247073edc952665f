/*
 * An ArrayList that serializes itself through ISerializable. GetObjectData stores each element
 * under its zero-based index as the entry name. The private deserialization constructor rebuilds
 * the list by adding every stored value back in enumeration order.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.Serialization;

namespace NorraTix {
    [Serializable]
    internal sealed class ArrayListExt : ArrayList, ISerializable {
        public ArrayListExt() {
        }

        /// <summary>
        /// The formatter calls this constructor during deserialization. Entry names are not read
        /// back; only the values are added.
        /// </summary>
        private ArrayListExt(SerializationInfo info, StreamingContext context) {
            if (info == null) {
                throw new ArgumentNullException("info");
            }
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext()) {
                SerializationEntry pair = enumerator.Current;
                this.Add(pair.Value);
            }
        }

        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            int cnt = 0;
            foreach (object obj in this)
            {
                // Names are index strings formatted with the invariant culture, so three elements
                // get the names 0, 1 and 2, and every name is unique.
                info.AddValue(cnt.ToString(global::System.Globalization.CultureInfo.InvariantCulture), obj);
                cnt++;
            }
        }
    }
}
