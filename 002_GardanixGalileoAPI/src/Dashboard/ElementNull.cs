using System;

namespace Gardanix.Galileo.API.Dashboard
{
    /// <summary>
    /// Represents an element that doesn't exist on the machine. Used to communicate
    /// back why an element is missing data.
    /// </summary>
    public class ElementNull
    {
        private static ElementNull _value;

        /// <summary>
        /// Provides a singleton for handling ElementNull results.
        /// </summary>
        static ElementNull()
        {
            _value = new ElementNull();
        }

        /// <summary>
        /// Private so Value stays the only instance.
        /// </summary>
        private ElementNull() { }

        /// <summary>
        /// Provides a singleton for ElementNull.
        /// </summary>
        public static ElementNull Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Returns a string representation of an ElementNull object.
        /// </summary>
        public override string ToString()
        {
            return "Machine does not support the requested element.";
        }

        /// <summary>
        /// Returns a value indicating whether the specified object equals
        /// the current ElementNull instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Any ElementNull counts as equal, so callers can compare results with
            // ElementNull.Value.
            return (obj != null) && (obj.GetType().Equals(typeof(ElementNull)));
        }
    }
}
