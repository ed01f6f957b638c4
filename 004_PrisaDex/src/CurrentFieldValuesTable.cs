using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Represents the Current-Field values of the Magnet at a given setpoint. As a Dictionary of
    /// Key=Current in Amps, Value=Field.
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "FieldCurrentValue")]
    public class CurrentFieldValuesTable : Dictionary<double, double>
    {
        /// <summary>
        /// Get the largest current value in the Magnet.
        /// </summary>
        public double MaxCurrentValue => Keys.Max();

        /// <summary>
        /// Get the largest field value in the Magnet.
        /// </summary>
        public double MaxFieldValue => Values.Max();

        /// <summary>
        /// Get the current in Amps required for a given field from the Magnet.
        /// </summary>
        /// <param name="field">Signed Field</param>
        /// <returns>Signed Interpolated Current, to produce the required field.</returns>
        public double GetInterpolatedCurrentValue(double field)
        {
            // An empty table has no segments to interpolate over, so any nonzero request fails
            // here rather than in the loop.
            if (Count == 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Zero field maps to zero current without a lookup, which also avoids the sign being
            // zero below.
            if (field.AreEqual(0))
            {
                return 0;
            }

            // The table holds magnitudes only; the sign is taken off here and put back on the
            // result, so the magnet is treated as symmetric in polarity.
            var fieldSign = Math.Sign(field);

            field = Math.Abs(field);

            var sortedCurrentTable = GetSortedCurrentFieldTable();

            for (var prevIndex = 0; prevIndex <= sortedCurrentTable.Count - 2; prevIndex++)
            {
                var prevXvalue = sortedCurrentTable[prevIndex].Key;
                var xValue = sortedCurrentTable[prevIndex + 1].Key;
                var prevYvalue = sortedCurrentTable[prevIndex].Value;
                var yValue = sortedCurrentTable[prevIndex + 1].Value;

                // Segments are open at the lower end, so a field equal to the smallest field in
                // the table matches nothing and throws. Fields must rise with current for this
                // search to find the right segment.
                if (field > prevYvalue && field <= yValue)
                {
                    // Linear interpolation from field back to current. Example: points (0 A, 0)
                    // and (10 A, 500), field -250 gives 250/500 * 10 + 0 = 5, times sign -1, so -5
                    // A.
                    return ((Math.Abs(field - prevYvalue) / Math.Abs(yValue -
                    prevYvalue)) * (xValue - prevXvalue) + prevXvalue) * fieldSign;
                }
            }

            // Reached when the magnitude is above the largest field in the table.
            throw new ArgumentOutOfRangeException(nameof(field), field,
                "Value is outside of the bounds of the current-field table.");
        }

        /// <summary>
        /// Get the interpolated field value for a given current value. May be negative if the polarity
        /// of the current is causing the field to be negative.
        /// </summary>
        /// <param name="current">Signed Current in Amps, used to produce the field.</param>
        /// <returns>Signed Field in Gauss.</returns>
        public double GetInterpolatedFieldValue(double current)
        {
            if (Count == 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (current.AreEqual(0))
            {
                return 0;
            }

            var currentSign = Math.Sign(current);

            current = Math.Abs(current);

            var sortedCurrentTable = GetSortedCurrentFieldTable();

            for (var prevIndex = 0; prevIndex <= sortedCurrentTable.Count - 2; prevIndex++)
            {
                var prevXvalue = sortedCurrentTable[prevIndex].Key;
                var xValue = sortedCurrentTable[prevIndex + 1].Key;
                var prevYvalue = sortedCurrentTable[prevIndex].Value;
                var yValue = sortedCurrentTable[prevIndex + 1].Value;

                // A current above the largest key in the table falls through every segment and
                // throws below.
                if (current > prevXvalue && current <= xValue)
                {
                    // Example: points (0 A, 0) and (10 A, 500), current 4 A gives 4/10 * 500 =
                    // 200.
                    return ((Math.Abs(current - prevXvalue) / Math.Abs(xValue - prevXvalue)) *
                    (yValue - prevYvalue) + prevYvalue) * currentSign;
                }
            }

            throw new ArgumentOutOfRangeException(nameof(current), current,
                "Value is outside of the bounds of the current-field table.");
        }

        /// <summary>
        /// Get the Current Field Values Table as a list of <see cref="KeyValuePair{Double, Double}"/>
        /// sorted in ascending current order, including zero current and zero field.
        /// </summary>
        /// <returns>Sorted Current Field Values.</returns>
        public List<KeyValuePair<double, double>> GetSortedCurrentFieldTable()
        {
            var keyValuePairs = this.ToList();

            // Always include the zero field and zero current.
            if (!keyValuePairs.Any(kvp => 0.AreEqual(kvp.Key)))
            {
                keyValuePairs.Add(new KeyValuePair<double, double>(0, 0));
            }

            // Sorted by current only; the field lookup assumes the field values end up in the same
            // order.
            keyValuePairs.Sort((x, y) => x.Key.CompareTo(y.Key));
            return keyValuePairs;
        }

        /// <summary>
        /// Create a deep copy of the <see cref="CurrentFieldValuesTable"/>.
        /// </summary>
        /// <returns>A copy of the <see cref="CurrentFieldValuesTable"/>.</returns>
        public CurrentFieldValuesTable Copy()
        {
            var copy = new CurrentFieldValuesTable();
            foreach (var kvp in this)
            {
                copy.Add(kvp.Key, kvp.Value);
            }

            return copy;
        }
        
        #region Equals
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is CurrentFieldValuesTable currentFieldValuesTable
                   && Equals(currentFieldValuesTable);
        }

        public override int GetHashCode()
        {
            // ReSharper disable once NonReadonlyMemberInGetHashCode
            return base.GetHashCode();
        }

        private bool Equals(CurrentFieldValuesTable other)
        {
            var count = Count;
            if (count != other.Count)
            {
                return false;
            }

            // Dictionary order does not matter here: each key is looked up in the other table and
            // the values are compared with AreEqual.
            var keyValuePairs = this.ToList();
            for (var i = 0; i < count; i++)
            {
                var kvp = keyValuePairs[i];
                if (!other.ContainsKey(kvp.Key) ||
                    !kvp.Value.AreEqual(other[kvp.Key]))
                {
                    return false;
                }
            }

            return true;
        }

        #endregion
    }
}
