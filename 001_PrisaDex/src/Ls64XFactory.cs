using ImTools;
using PrisaDex.MCSPlatform.Utilities;
using System;

namespace PrisaDex
{
    /// <summary>
    /// Builds a simulator, or a real unit that is checked against the expected identity.
    /// </summary>
    public class Ls64XFactory : ILs64XFactory
    {
        #region Private Fields

        private readonly Func<Ls64XReal> realFactory;
        private readonly Func<Ls64XSettings, Ls64XSimulator> simulatorFactory;

        #endregion

        #region Ctors and Dtor

        /// <summary>
        /// Initializes a new instance of the <see cref="Ls64XFactory"/> class.
        /// </summary>
        /// <param name="realFactory">The real factory.</param>
        /// <param name="simulatorFactory">The simulator factory.</param>
        public Ls64XFactory(Func<Ls64XReal> realFactory, Func<Ls64XSettings, Ls64XSimulator> simulatorFactory)
        {
            this.realFactory = realFactory;
            this.simulatorFactory = simulatorFactory;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Creates the Ls64X Driver.
        /// </summary>
        /// <param name="isSimulated">if set to <c>true</c> then a <see cref="Ls64XSimulator"/> is created.
        /// Otherwise, a <see cref="Ls64XReal"/> is created.</param>
        /// <param name="deviceSettings"></param>
        /// <returns></returns>
        public IMagnetPowerSupply Create(bool isSimulated, Ls64XSettings deviceSettings)
        {
            IMagnetPowerSupply result;
            if (isSimulated)
            {
                result = simulatorFactory(deviceSettings);
            }
            else
            {
                // Only the real unit connects here; the simulator is built from the settings.
                var unit = realFactory();
                unit.Connect(deviceSettings);
                // The identity reply must contain the settings' signature; otherwise the unit is
                // disconnected before throwing so the connection does not stay open.
                if (!unit.LastIdQueryResponse.Contains(deviceSettings.InstrumentSignature))
                {
                    unit.Disconnect();
                    throw new InvalidOperationException(
                        $"The attached power supply is not a {deviceSettings.Model}.  Are your driver settings correct?");
                }
                result = unit;
            }

            return result;
        }

        #endregion
    }
}
