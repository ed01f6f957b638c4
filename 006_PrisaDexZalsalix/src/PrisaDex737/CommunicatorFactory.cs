using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;
using PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator;
using Prism.Ioc;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Builds the link for the current interface: the project's instrument simulator for the
    /// "Simulator" interface, else the serial port that the native serial settings name (its
    /// VISA name ASRLn is the port COMn), polled by the data-received generator. The port or
    /// simulator is registered as what the line reader reads and the communicator writes to.
    /// </summary>
    public class CommunicatorFactory
    {
        private const string VisaSerialPrefix = "ASRL";
        private readonly IContainerExtension container;

        public CommunicatorFactory(IContainerExtension container) => this.container = container;

        public IDiagnosticCommunicator Create(InterfaceSettings interfaceSettings)
        {
            IStringWriter writer;
            if (interfaceSettings.Name == Ls737DriverFactory.Simulator)
            {
                var simulator = container.Resolve<Simulator>();
                container.RegisterInstance<IByteArrayReader>(simulator);
                writer = simulator;
            }
            else
            {
                var port = new SerialPortCommunicator(
                    PortName(((NativeSerialSettings)interfaceSettings).SerialSettings.Port),
                    container.Resolve<IVsmControllerConfiguration>().LowLevelBufferSize,
                    container.Resolve<ITimestamp>(),
                    container.Resolve<ILogger>())
                {
                    DataReceivedEventGenerator = (DataReceivedEventGenerator)container.Resolve<IDataReceivedEventGenerator>()
                };
                container.RegisterInstance<IByteArrayReader>(port);
                port.StartDataReceivedEventGenerator();
                writer = port;
            }

            container.RegisterInstance(writer);
            return container.Resolve<LoggingCommunicator>();
        }

        private static string PortName(string resource) =>
            resource.StartsWith(VisaSerialPrefix) ? "COM" + resource.Substring(VisaSerialPrefix.Length) : resource;
    }
}
