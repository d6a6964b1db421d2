namespace MELMELIN
{
    /// <summary>
    /// Represents a cash device module.
    /// </summary>
    public class CashDeviceModule : System.ICloneable
    {
        /// <summary>
        /// Gets the module type.
        /// </summary>
        public CashDeviceModuleType moduleType { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the module is attached.
        /// </summary>
        public bool Attached { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the module is out of service.
        /// </summary>
        public bool OutOfService { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the module is incompatible with currency.
        /// </summary>
        public bool IncompatibleCurrency { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the module requires emptying.
        /// </summary>
        public bool RequiresEmptying { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the module is full.
        /// </summary>
        public bool Full { get; internal set; }

        /// <summary>
        /// Gets the denomination.
        /// </summary>
        public ValueCountryCode ValueCountryCode { get; internal set; }

        /// <summary>
        /// Gets the stored amount.
        /// </summary>
        public uint Stored { get; internal set; }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ((obj == null) || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }
            else
            {
                CashDeviceModule cdm = (CashDeviceModule)obj;
                // object.Equals treats two modules with no denomination as equal.
                return (moduleType == cdm.moduleType) &&
                        (Attached == cdm.Attached) &&
                        (OutOfService == cdm.OutOfService) &&
                        (IncompatibleCurrency == cdm.IncompatibleCurrency) &&
                        (RequiresEmptying == cdm.RequiresEmptying) &&
                        (Full == cdm.Full) &&
                        object.Equals(ValueCountryCode, cdm.ValueCountryCode) &&
                        (Stored == cdm.Stored);
            }
        }

        /// <summary>
        /// Serves as a hash function for the current Denomination object.
        /// </summary>

        public override int GetHashCode()
        {
            // IncompatibleCurrency is left out, which still keeps equal objects hashing equally.
            // A module with no denomination hashes it as 0.
            return ((((((unchecked(17 * 23) + this.moduleType.GetHashCode()) * 23 +
                 this.Attached.GetHashCode()) * 23 +
                 this.OutOfService.GetHashCode()) * 23 +
                 this.RequiresEmptying.GetHashCode()) * 23 + this.Full.GetHashCode()) * 23 +
                 (this.ValueCountryCode?.GetHashCode() ?? 0)) * 23 + this.Stored.GetHashCode();
        }

        public virtual object Clone()
        {
            // This is a shallow copy, so the clone shares the same ValueCountryCode instance.
            return this.MemberwiseClone();
        }
    }
}
