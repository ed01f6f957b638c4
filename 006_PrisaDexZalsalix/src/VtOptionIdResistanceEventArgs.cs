using System;

namespace PrisaDex.Zalsalix
{
  /// <summary>
  /// Carries information from the Option Id Temperature Diode State Control.
  /// </summary>
  public class VtOptionIdResistanceEventArgs : EventArgs
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="resistance">
    /// The current value in Ohms. 
    /// </param>
    public VtOptionIdResistanceEventArgs(double resistance) => Resistance = resistance;

    /// <summary>
    /// The current value in Ohms. 
    /// </summary>
    public double Resistance { get; }
  }
}
