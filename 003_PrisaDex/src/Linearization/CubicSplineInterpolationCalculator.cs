using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Interpolation;

namespace PrisaDex.Linearization
{
	/// <summary>
	/// Computes the second derivative of voltage as a function of field at each measured point.
	/// </summary>
	public static class CubicSplineInterpolationCalculator
	{
		public static IReadOnlyCollection<double> CalculateCurvature
			(IReadOnlyCollection<double> voltageValues, IReadOnlyList<double> fieldValues)
		{
			// Lists of different lengths would pair voltages with the wrong fields.
			if(fieldValues == null || voltageValues == null || fieldValues.Count != voltageValues.Count)
			{
				throw new ArgumentException("Field and voltage collections must exist and be the same size");
			}

			// Field is the x-axis and voltage the y-axis; a natural spline has zero second
			// derivative at both ends.
			CubicSpline cs = CubicSpline.InterpolateNatural(fieldValues, voltageValues);
			double[] curvatures = new double[voltageValues.Count];
			// The ends are set to zero to match the natural boundary condition rather than
			// evaluated.
			curvatures[0] = 0.0;
			curvatures[voltageValues.Count - 1] = 0.0;
			for(int i = 1; i < voltageValues.Count - 1; i++)
			{
				curvatures[i] = cs.Differentiate2(fieldValues[i]);
			}

			return curvatures;
		}
	}
}
