/*
 * Keeps ZenviVoSelection objects in a dictionary keyed by reference identity, so selections with
 * equal contents remain separate keys.
 */
using System.Collections.Generic;

namespace ElveBex.DraroTro {
    public class CheckChangeCodes {
        public Dictionary<ZenviVoSelection, bool> SelectionsAddresses = new Dictionary<ZenviVoSelection, bool>(new ReferenceEqualityComparer<ZenviVoSelection>());
        public void Clear() { SelectionsAddresses.Clear(); }
    }
    // Класс сравнителя по ссылке. По умолчанию сравнивается по значению
    // https://metanit.com/sharp/tutorial/8.8.php
    public class ReferenceEqualityComparer<T> : IEqualityComparer<T> {
        public bool Equals(T x, T y) { return ReferenceEquals(x, y); }
        /// <summary>
        /// The identity hash ignores any GetHashCode override on T, which keeps hashing consistent
        /// with ReferenceEquals.
        /// </summary>
        public int GetHashCode(T obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
    }

}
