using System;
using System.IO;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.Zalsalix.FieldStateMachine;
using PrisaDex.Zalsalix.PrisaDex737;
using PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator;
using PrisaDex.Zalsalix.MpsErrorDetectionStateMachine;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;
using log4net;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Ioc;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Wires the ZALSALIX driver into a Prism container and resolves the driver, so it must be called
    /// once per container before anything asks for the driver's services.
    /// </summary>
    public static class Ls737DriverFactory
    {
        /// <summary>
        /// Interface name used as the default current interface when settings are new or
        /// deserialized without one.
        /// </summary>
        public const string Simulator = "Simulator";

        public static Ls737Driver Create(Ls737Settings settings, IContainerExtension container)
        {
            //Register common stuff with core prism container
            var logger = new Logger(LogManager.GetLogger(settings.Log4NetLoggerNameForLogger));
            // The loggers, timestamp and settings are registered as instances before the type
            // registrations, so every component resolved later shares them.
            container.RegisterInstance(typeof(ILogger), logger);
            var communicationLogger = new CommunicationLogger(LogManager.GetLogger(settings.Log4NetLoggerNameForCommunicationLogger));
            container.RegisterInstance(typeof(ICommunicationLogger), communicationLogger);
            var vsmControllerMeasurementLogger = new VsmControllerMeasurementLogger(LogManager.GetLogger(settings.Log4NetLoggerNameForMeasurementLogger));
            container.RegisterInstance(typeof(IVsmControllerMeasurementLogger), vsmControllerMeasurementLogger);
            var goToFieldResultLogger = new GoToFieldResultLogger(LogManager.GetLogger(settings.Log4NetGoToFieldResultLoggerName));
            container.RegisterInstance(typeof(IGoToFieldResultLogger), goToFieldResultLogger);
            // Captures the wall-clock start together with a running stopwatch, so later times can
            // be taken from the stopwatch instead of the system clock.
            var timestamp = new Timestamp(DateTime.Now, System.Diagnostics.Stopwatch.StartNew());
            container.RegisterInstance(typeof(ITimestamp), timestamp);
            // The settings object itself serves as the controller configuration, so any edits made
            // to it after this call are seen by the resolved components.
            container.RegisterInstance(typeof(IVsmControllerConfiguration), settings);
            //Register types
            container.Register<IEncryptor, Encryptor>();
            container.Register<IDecryptor, Decryptor>();
            container.RegisterSingleton<ILineReader, LineReader>();
            container.Register<IPacketStreamConverter, PacketStreamConverter>();
            // The receiver fills these queues and the retriever and communicator empty them, so each
            // is one instance that all of them share.
            container.RegisterSingleton<PacketStreamQueue>();
            container.RegisterSingleton<QueryResponseQueue>();
            container.Register<IQueryHeaderRemover, QueryHeaderRemover>();
            container.Register<IPacketLogger, PacketLogger>();
            container.RegisterSingleton<IDataReceivedEventGenerator, DataReceivedEventGenerator>();
            // The parts of the instrument simulator that the communicator factory builds.
            container.Register<IShortIntervalTimer, ShortIntervalTimer>();
            container.Register<ISetpointRamper, SetpointRamper>();
            container.Register<ILinearRampCalculator, LinearRampCalculator>();
            container.Register<IExponentialTailCalculator, ExponentialTailCalculator>();
            // Loading the field controller configuration needs the product's preinstalled
            // directory, so IProduct has to be registered by the caller before this runs.
            var fieldControllerConfigurationLoader = container.Resolve<FieldControllerConfiguration>();
            var platformConfiguration = container.Resolve<IProduct>();
            var filePath = Path.Combine(platformConfiguration.PreInstalledFieldPlatformConfigurationsDirectory, settings.FieldControllerConfigurationFileName);
            // A missing or unreadable file fails here, before the communicator is created.
            var fieldControllerConfiguration = fieldControllerConfigurationLoader.CreateFromFile(filePath);
            container.RegisterInstance(typeof(IFieldControllerConfiguration), fieldControllerConfiguration);
            var communicatorFactory = container.Resolve<CommunicatorFactory>();
            // The same communicator instance is registered under both interfaces, so diagnostics
            // and normal traffic share one link.
            var communicator = communicatorFactory.Create(settings.CurrentInterfaceSettings);
            container.RegisterInstance(typeof(ICommunicator), communicator);
            container.RegisterInstance(typeof(IDiagnosticCommunicator), communicator);
            container.RegisterInstance(typeof(ILoggingCommunicator), communicator);
            // Singletons hold shared state such as the receiver, monitor, ramp and state
            // controllers; the plain registrations that follow give a new instance on each
            // resolve.
            container.RegisterSingleton<ILoggingDataReceiver, LoggingDataReceiver>();
            container.RegisterSingleton<IPacketRetriever, PacketRetriever>();
            container.RegisterSingleton<IVsmControllerMonitor, VsmControllerMonitor>();
            container.RegisterSingleton<IRampController, RampController>();
            container.RegisterSingleton<IFieldAverager, FieldAverager>();
            container.RegisterSingleton<ISettleDetector, SettleDetector>();
            container.RegisterSingleton<IStateController, StateController>();
            container.RegisterSingleton<IBiCurveLinearizationCommand, BiCurveLinearizationCommand>();
            container.RegisterSingleton<ISlewRateLimitCommand, SlewRateLimitCommand>();
            container.RegisterSingleton<IFieldPidParamsCommand, FieldPidParamsCommand>();
            container.RegisterSingleton<IFieldRangeCommandQuery, FieldRangeCommandQuery>();
            container.RegisterSingleton<IFieldController, FieldController>();
            container.RegisterSingleton<IMpsMaxCurrentDetector, MpsMaxCurrentDetector>();
            container.Register<IDecryptedResponseFactory, DecryptedResponseFactory>();
            container.Register<IStartRampCommand, StartRampCommand>();
            container.Register<IStopRampCommand, StopRampCommand>();
            container.Register<IDisableFieldCommand, DisableFieldCommand>();
            container.Register<IZeroHallProbeCommand, ZeroHallProbeCommand>();
            container.Register<IDiagnosticQuery, DiagnosticQuery>();
            container.Register<IOffState, OffState>();
            container.Register<ISettlingState, SettlingState>();
            container.Register<FieldStateMachine.IOkState, FieldStateMachine.OkState>();
            container.Register<FieldStateMachine.IFaultState, FieldStateMachine.FaultState>();
            container.Register<IRampingState, RampingState>();
            container.Register<IFieldModeQuery, FieldModeQuery>();
            container.Register<IFieldControlErrorDetector, FieldControlErrorDetector>();
            container.Register<MpsErrorDetectionStateMachine.IOkState, MpsErrorDetectionStateMachine.OkState>();
            container.Register<IArmingState, ArmingState>();
            container.Register<MpsErrorDetectionStateMachine.IFaultState, MpsErrorDetectionStateMachine.FaultState>();
            container.Register<IInstrumentInitializer, InstrumentInitializer>();
            container.Register<IPacketWaiter, PacketWaiter>();
            container.Register<ITimeConstantProvider, TimeConstantProvider>();
            container.Register<ILs737DataChannelProvider, Ls737DataChannelProvider>();
            // Resolving last ensures every dependency of the driver is already registered.
            var driver = container.Resolve<Ls737Driver>();

            return driver;
        }
    }
}
