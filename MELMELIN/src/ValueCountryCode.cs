namespace MELMELIN
{
    /// <summary>
    /// Represents a value country code.
    /// </summary>
    public class ValueCountryCode : System.ICloneable
    {
        /// <summary>
        /// Gets or sets the value .
        /// </summary>
        public uint Value { get; set; }

        /// <summary>
        /// Gets or sets the country code.
        /// </summary>
        public string CountryCode { get; set; }

        /// <summary>
        /// Both start at -1. Equals and GetHashCode ignore them.
        /// </summary>
        public int Fraud_Attempt_Value { get; set; } = -1;
        public int Calibration_Failed_Value { get; set; } = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ValueCountryCode"/> class.
        /// </summary>
        public ValueCountryCode()
        {
            // CountryCode starts as "" rather than null, so GetHashCode does not throw.
            Value = 0;
            CountryCode = "";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ValueCountryCode"/> class.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <param name="countryCode">The countryCode to check.</param>
        public ValueCountryCode(uint value, string countryCode)
        {
            Value = value;
            CountryCode = countryCode;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // A subclass instance never equals a base instance, because the exact runtime types
            // must match.
            if ((obj == null) || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                ValueCountryCode vcc = (ValueCountryCode)obj;

                // object.Equals treats two null country codes as equal.
                return (Value == vcc.Value) && object.Equals(CountryCode, vcc.CountryCode);
            }
        }

        /// <summary>
        /// Serves as a hash function for the current Denomination object.
        /// </summary>

        public override int GetHashCode()
        {
            // A null CountryCode makes this throw, even though Equals accepts null codes.
            return (((unchecked(17 * 23) + this.Value.GetHashCode()) * 23) + this.CountryCode.GetHashCode());
        }
        public override string ToString()
        {
            return Value + " " + CountryCode;
        }

        public virtual object Clone()
        {
            // This is a shallow copy. Value and the immutable CountryCode are all the fields there
            // are.
            return this.MemberwiseClone();
        }
    }
}
