using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PrisaDex
{
	/// <summary>
	/// Extension helpers that list filter values and narrow configuration lists by mode and
	/// hardware.
	/// </summary>
	public static class FieldControlConfigurationFilters
    {
	    public static IReadOnlyCollection<string> DistinctProperties<T, TKey>(this IReadOnlyCollection<T> items, Func<T, TKey> property)
	    {
		    // Null or whitespace values collapse to empty, so "no value" appears once in the
		    // distinct list.
		    return items.Select(propValue => property(propValue)?.ToString()).Select(propValue => !string.IsNullOrWhiteSpace(propValue) ? propValue : string.Empty).Distinct().ToList();
	    }

	    /// <summary>
	    /// Default arguments mean "no filter": Disabled matches any mode, and null or whitespace
	    /// strings match any value.
	    /// </summary>
	    public static IReadOnlyCollection<FieldControlConfiguration> ApplyFilter(this IReadOnlyCollection<FieldControlConfiguration> sourceList, FieldMode mode = FieldMode.Disabled, string teslameter = default, string powerSupply = default, string magnet = default, string poleCap = default, string airGap = default, string optimization = default)
        {
            return sourceList.Where(cfg =>
                    FieldModeFilter(cfg, mode) &&
                    FilterFunction(teslameter, cfg.MagnetConfiguration.Teslameter) &&
                    FilterFunction(powerSupply, cfg.MagnetConfiguration.PowerSupply) &&
                    FilterFunction(magnet,		cfg.MagnetConfiguration.Magnet) &&
                    FilterFunction(poleCap, cfg.MagnetConfiguration.PoleCap) &&
                    FilterFunction(airGap, cfg.MagnetConfiguration.AirGap) &&
                    FilterFunction(optimization, cfg.MagnetConfiguration.Optimization)).ToList();
        }

        private static bool FieldModeFilter(FieldControlConfiguration cfg, FieldMode filterValue)
        {
            if (filterValue == FieldMode.Disabled)
            {
                return true;
            }

            return ((cfg is OpenLoopControlConfiguration) && filterValue == FieldMode.OpenLoop) ||
                   ((cfg is ClosedLoopControlConfiguration) && filterValue == FieldMode.ClosedLoop);
        }

        /// <summary>
        /// Case-insensitive using the current culture.
        /// </summary>
        private static bool FilterFunction(string filterValue, string value)
        {
            return string.IsNullOrWhiteSpace(filterValue) || filterValue.Equals(value, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Any null makes the pair unequal, so even two nulls do not match.
        /// </summary>
        public class NullableComparer<T> : IEqualityComparer<T?> where T : struct
        {
            public bool Equals(T? x, T? y)
            {
                if (!x.HasValue || !y.HasValue)
                {
                    return false;
                }

                return x.Equals(y);
            }

            public int GetHashCode(T? obj) => obj.GetHashCode();
        }
    }
}
