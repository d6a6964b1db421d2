using System;
using System.Collections.Generic;
using System.Text;

namespace MELMELIN.SmartCurrency
{
    /// <summary>
    /// A data set returned by a SmartCurrency dataset list
    /// </summary>
    public class SmartCurrencyDataset
    {
        private readonly List<uint> values;
        private readonly List<string> countries;
        private readonly List<bool> isInhibited;

        /// <summary>
        /// Indicates whether this dataset is enabled 
        /// </summary>
        public bool Enabled { get; private set; }
        /// <summary>
        /// The Country Code of this dataset
        /// </summary>
        public string Country { get; private set; }
        /// <summary>
        /// The ID Code of this dataset
        /// </summary>
        public string DatasetCode { get; private set; }
        /// <summary>
        /// The number of denominations in this dataset
        /// </summary>
        public int DenomCount { get; private set; }

        /// <summary>
        /// Return the denomination Country Code at the specified index
        /// </summary>
        public string DenomCountry(int x)
        {
            return countries[x];
        }
        /// <summary>
        /// Retrieve the denomination value at the specified index
        /// </summary>
        public uint DenomValue(int x)
        {
            return values[x];
        }
        /// <summary>
        /// Check whether the denomination at the specified index is inhibited in this dataset
        /// </summary>
        public bool DenomIsInhibited(int x)
        {
            return isInhibited[x];
        }
        /// <summary>
        /// The index of this dataset as a SmartCurrency configuration
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Creates a new dataset object
        /// </summary>
        public SmartCurrencyDataset(byte[] data, int start, int index)
        {
            values = new List<uint>();
            countries = new List<string>();
            isInhibited = new List<bool>();

            // Enabled is true only when this byte is zero; any other value means disabled.
            Enabled = data[start + 2] == 0;
            // The header holds a 3-byte country at +3, an 8-byte dataset code at +6 and the
            // denomination count at +14. The entries begin at +15.
            Country = Encoding.UTF8.GetString(data, start + 3, 3);
            DatasetCode = Encoding.UTF8.GetString(data, start + 6, 8);
            DenomCount = data[start + 14];
            Index = index;

            // Each entry is 8 bytes: country in bytes 0 to 2, value in bytes 3 to 6 read in the
            // platform's byte order, and an inhibit flag in byte 7 that counts as inhibited only
            // when it equals 1.
            for (int i = 0; i < DenomCount; i++)
            {
                values.Add(BitConverter.ToUInt32(data, start + 15 + 3 + (i * 8)));
                countries.Add(Encoding.UTF8.GetString(data, start + 15 + (i * 8), 3));
                isInhibited.Add(data[start + 22 + (i * 8)] == 1);
            }

        }
    }
}
