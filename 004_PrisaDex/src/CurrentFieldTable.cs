using System.Runtime.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Services;

namespace PrisaDex
{
	/// <summary>
	/// Current-to-field calibration table with piecewise-linear lookup in both directions.
	/// </summary>
	[CollectionDataContract(Namespace = "", ItemName = "CurrentFieldRow")]
	public class CurrentFieldTable : ObservableCollectionWithItemChanged<CurrentFieldRow>
	{
		public List<double> Currents => this.Select(r => r.Current).ToList();

		public List<double> Fields => this.Select(r => r.Field).ToList();

		/// <summary>
		/// Max throws InvalidOperationException on an empty table.
		/// </summary>
		public double MaxCurrent => this.Currents.Max();

		public double MaxField => this.Fields.Max();

		/// <summary>
		/// Subscribes the row so edits to its values raise ItemChanged on the table.
		/// </summary>
		public CurrentFieldRow AddRow(double current, double field)
		{
			var newRow = new CurrentFieldRow(current, field);

			// Rows added with Add directly get no subscription; use AddRow.
			newRow.PropertyChanged += this.Row_PropertyChanged;
			this.Add(newRow);
			return newRow;
		}

		/// <summary>Adds a row with the default current and field, for the user to fill in.</summary>
		public CurrentFieldRow AddRow() => this.AddRow(0, 0);

		public void RemoveRowAt(int index)
		{
			try
			{
				this[index].PropertyChanged -= this.Row_PropertyChanged;
				this.RemoveAt(index);
			}
			catch (ArgumentOutOfRangeException)
			{
				throw new OperationFailedException($"Row cannot be deleted. Index, {index}, is out of range.");
			}
		}

		/// <summary>
		/// Maps a field to current by interpolating between neighbouring rows sorted by current.
		/// Zero returns 0, a negative field mirrors the positive result, and a field above the
		/// largest row throws.
		/// </summary>
		public double GetInterpolatedCurrentValue(double field)
		{
			if (this.Count == 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (MathHelper.AreEqual(field, 0))
			{
				return 0;
			}

			// Negative values use the magnitude and then reapply the sign, so the table needs only
			// positive rows.
			var sign = Math.Sign(field);
			field = Math.Abs(field);

			// The sorted view always holds a (0,0) row, so fields between 0 and the first point
			// interpolate from the origin.
			var sortedTable = this.GetSortedByCurrentValues();
			for (var i = 0; i <= sortedTable.Count - 2; i++)
			{
				var i1 = sortedTable[i].Current;
				var i2 = sortedTable[i + 1].Current;
				var f1 = sortedTable[i].Field;
				var f2 = sortedTable[i + 1].Field;
				// Lower bound is exclusive, upper inclusive. For example, rows (10 A, 100 G) and
				// (20 A, 300 G) with field 200 give 0.5*10+10 = 15 A.
				if (field > f1 && field <= f2)
				{
					// Assumes fields rise with current in the sorted order; a non-monotonic table
					// matches the first segment that brackets the value.
					return ((Math.Abs(field - f1) / Math.Abs(f2 - f1)) * (i2 - i1) + i1) * sign;
				}
			}

			throw new ArgumentOutOfRangeException(nameof(field), field, "Value is outside of the bounds of the current-field table.");
		}

		/// <summary>
		/// Inverse of the lookup above. For example, rows (10 A, 100 G) and (20 A, 300 G) with
		/// current 15 A give 0.5*200+100 = 200 G.
		/// </summary>
		public double GetInterpolatedFieldValue(double current)
		{
			if (this.Count == 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (MathHelper.AreEqual(current, 0))
			{
				return 0;
			}

			var sign = Math.Sign(current);
			current = Math.Abs(current);

			var sortedTable = this.GetSortedByCurrentValues();
			for (var i = 0; i <= sortedTable.Count - 2; i++)
			{
				var i1 = sortedTable[i].Current;
				var i2 = sortedTable[i + 1].Current;
				var f1 = sortedTable[i].Field;
				var f2 = sortedTable[i + 1].Field;
				if (current > i1 && current <= i2)
				{
					return ((Math.Abs(current - i1) / Math.Abs(i2 - i1)) * (f2 - f1) + f1) * sign;
				}
			}

			throw new ArgumentOutOfRangeException(nameof(current), current, "Value is outside of the bounds of the current-field table.");
		}

		/// <summary>
		/// Returns a sorted copy with a (0,0) row added when no row has zero current; the table
		/// itself is unchanged.
		/// </summary>
		public ObservableCollectionWithItemChanged<CurrentFieldRow> GetSortedByCurrentValues()
		{
			var sorted = this.OrderBy(row => row.Current).ToList();

			if (!sorted.Any(r => MathHelper.AreEqual(0, r.Current)))
			{
				sorted.Insert(0, new CurrentFieldRow(0, 0));
			}

			return new ObservableCollectionWithItemChanged<CurrentFieldRow>(sorted);
		}

		/// <summary>
		/// In-place swap sort that reorders the rows themselves into ascending current.
		/// </summary>
		public void SortByCurrentValues()
		{
			for (int i = 0; i < this.Count; i++)
			{
				for (int j = 0; j < this.Count; j++)
				{
					if (MathHelper.LessThan(this[i].Current, this[j].Current))
					{
						var iItem = i;
						var jItem = j;
						var jRow = this[j];
						var iRow = this[i];
						this[iItem] = jRow;
						this[jItem] = iRow;
					}
				}
			}
		}

		public bool ContainsCurrent(double current)
		{
			return this.Currents.Any(c => MathHelper.AreEqual(c, current));
		}

		public CurrentFieldRow GetRowWithCurrent(double current)
		{
			return this.FirstOrDefault(r => MathHelper.AreEqual(r.Current, current));
		}

		public CurrentFieldRow GetRowWithField(double field)
		{
			return this.FirstOrDefault(r => MathHelper.AreEqual(r.Field, field));
		}

		public CurrentFieldTable Copy()
		{
			var copy = new CurrentFieldTable();
			foreach (var currentField in this)
			{
				copy.AddRow(currentField.Current, currentField.Field);
			}

			return copy;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			return obj is CurrentFieldTable otherCurrentFieldTable && this.Equals(otherCurrentFieldTable);
		}

		// Equality is tolerance-based on mutable values, so all instances share one hash code.
		public override int GetHashCode() => typeof(CurrentFieldTable).GetHashCode();

		/// <summary>
		/// Compares values in current order, so row order does not affect equality.
		/// </summary>
		private bool Equals(CurrentFieldTable other)
		{
			var count = this.Count;
			if (count != other.Count)
			{
				return false;
			}

			// The sorted views can gain a (0,0) row, so their lengths are compared and every
			// entry of them is checked.
			var thisTable = this.GetSortedByCurrentValues();
			var otherTable = other.GetSortedByCurrentValues();
			if (thisTable.Count != otherTable.Count)
			{
				return false;
			}

			for (var i = 0; i < thisTable.Count; i++)
			{
				if (!MathHelper.AreEqual(thisTable[i].Current, otherTable[i].Current))
				{
					return false;
				}

				if (!MathHelper.AreEqual(thisTable[i].Field, otherTable[i].Field))
				{
					return false;
				}
			}

			return true;
		}

		private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.RaiseItemChanged((CurrentFieldRow)sender);
		}
	}
}
