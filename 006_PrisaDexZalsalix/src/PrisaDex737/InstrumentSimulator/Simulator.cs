using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using static PrisaDex.Zalsalix.PrisaDex737.Constants;

namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
	/// <summary>
	/// Stands in for the controller port. Writes are decrypted and dispatched as SCPI commands or
	/// queries, and replies and packets come back encrypted through the byte reader.
	/// </summary>
	public class Simulator : IStringWriter, IDisposable, IByteArrayReader
	{
		private const string Comma = ",";
		private const string Space = " ";
		private readonly BlockingCollection<string> responseBuffer = new BlockingCollection<string>();
		private readonly Dictionary<string, Action<string>> commands = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);
		private readonly StringBuilder returnBuffer = new StringBuilder();
		private readonly char[] commaSeparator = Comma.ToCharArray();
		private readonly IShortIntervalTimer shortIntervalTimer;
		private readonly ISetpointRamper setpointRamper;
		private readonly IPacketStreamConverter packetStreamConverter;
		private readonly SimulatorModeParams simulatorModeParams;
		private readonly IEncryptor encryptor;
		private readonly IDecryptor decryptor;
		private readonly IVsmControllerConfiguration vsmControllerConfiguration;
		private readonly ILogger logger;
		private readonly Dictionary<string, Func<string, string>> queries = new Dictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase);
		private readonly Random random = new Random(Guid.NewGuid().GetHashCode());
		/// <summary>
		/// These are indexed by FieldRange: 0 is the widest range and 2 the narrowest.
		/// </summary>
		private readonly double[] fieldRangesInGauss = { 35000, 3500, 350 };
		private double hardwareTimestamp;
		private long hardwareTimestampIn10Milliseconds;
		private FieldRangeMode fieldRangeMode;
		private FieldMode fieldMode;
		private string magnetFunction;
		private string limitFunction;
		private string fieldPidParams;
		private bool disposed;
		private readonly object lockObject = new object();

		public event EventHandler DataReceived;

		public Simulator(IShortIntervalTimer shortIntervalTimer, ISetpointRamper setpointRamper,
			IPacketStreamConverter packetStreamConverter, IEncryptor encryptor, IDecryptor decryptor,
			IVsmControllerConfiguration vsmControllerConfiguration, ILogger logger)
		{
			this.shortIntervalTimer = shortIntervalTimer;
			this.setpointRamper = setpointRamper;
			this.packetStreamConverter = packetStreamConverter;
			this.encryptor = encryptor;
			this.decryptor = decryptor;
			this.vsmControllerConfiguration = vsmControllerConfiguration;
			this.logger = logger;
			this.simulatorModeParams = vsmControllerConfiguration.SimulatorModeParams;
			this.fieldRangeMode = simulatorModeParams.StartupFieldRangeMode;
			this.FieldRange = simulatorModeParams.StartupFieldRange;
			this.fieldMode = simulatorModeParams.StartupFieldMode;
			commands.Add(ScpiCommands.StartRampCommand, StartRamp);
			commands.Add(ScpiCommands.StopRamp, StopRamp);
			commands.Add(ScpiCommands.StartCollection, StartStreaming);
			commands.Add(ScpiCommands.StopCollection, StopStreaming);
			commands.Add(ScpiCommands.MagnetFunction, MagnetFunction);
			commands.Add(ScpiCommands.LimitFunction, LimitFunction);
			commands.Add(ScpiCommands.FieldPidParams, FieldPidParams);
			commands.Add(ScpiCommands.FieldRangeMode, SetFieldRangeMode);
			commands.Add(ScpiCommands.FieldRange, FieldManualRange);
			commands.Add(ScpiCommands.DisableField, DisableField);
			commands.Add(ScpiCommands.SaturationPointForSimulationCommand, SetSaturationPointForSimulation);
			queries.Add(ScpiCommands.StarIdn + ScpiCommands.QuestionMark, StarIdnQuery);
			queries.Add(ScpiCommands.MagnetFunction + ScpiCommands.QuestionMark, MagnetFunctionQuery);
			queries.Add(ScpiCommands.LimitFunction + ScpiCommands.QuestionMark, LimitFunctionQuery);
			queries.Add(ScpiCommands.FieldPidParams + ScpiCommands.QuestionMark, FieldPidParamsQuery);
			queries.Add(ScpiCommands.FieldRangeMode + ScpiCommands.QuestionMark, FieldRangeModeQuery);
			queries.Add(ScpiCommands.FieldRange + ScpiCommands.QuestionMark, FieldManualRangeQuery);
			queries.Add(ScpiCommands.GetDiagnostic + ScpiCommands.QuestionMark, GetDiagnosticQuery);
			queries.Add(ScpiCommands.FieldMode + ScpiCommands.QuestionMark, FieldModeQuery);
			this.shortIntervalTimer.ShortIntervalElapsed += ShortIntervalTimer_ShortIntervalElapsed;
			logger.Info($"VSM controller communicator on {ActualResource} is created.");
		}

		public string ActualResource => "Simulator";

		public bool IsSimulator => true;

		public bool IsStreaming { get; set; }

		public int BytesAvailable
		{
			// Reading this property has side effects. It drains every queued response into
			// returnBuffer with terminators appended, so calling it twice returns 0 the second
			// time.
			get
			{
				this.ThrowIfSimulatingPortClosedException(simulatorModeParams.SecondsToThrowExceptionOnBytesAvailable);
				var count = 0;
				for (int i = 0, n = this.responseBuffer.Count; i < n; i++)
				{
					var response = this.responseBuffer.Take() + new string(Constants.IncomingTerminators);
					count += response.Length;
					returnBuffer.Append(response);
				}
				return count;
			}
		}

		private double FieldSetpointInGauss => setpointRamper.CalculateCurrentSetpoint(hardwareTimestamp);

		private double CurrentFieldInGauss => setpointRamper.CalculateCurrentField(hardwareTimestamp);

		/// <summary>
		/// Noise is uniform within ±FieldNoiseInGauss/2.
		/// </summary>
		private double CurrentFieldInGaussWithNoise
		{
			get
			{
				double fieldNoise = simulatorModeParams.FieldNoiseInGauss * (random.NextDouble() - .5);
				return CurrentFieldInGauss + fieldNoise;
			}
		}

		private int FieldRange { get; set; }
		/// <summary>
		/// In Auto mode GetFieldRange can set FieldRange to -1, which reads as Overload here.
		/// </summary>
		private ReadingStatus FieldReadingStatus => FieldRange >= 0 && Math.Abs(CurrentFieldInGauss) <= fieldRangesInGauss[FieldRange] ? ReadingStatus.Good : ReadingStatus.Overload;
		private int NoHallProbe => simulatorModeParams.NoProbe ? 1 : 0;
		/// <summary>
		/// This flag turns on once the simulated clock passes SecondsToMaxCurrent. A value of 0
		/// disables it.
		/// </summary>
		private int FieldAtControlLimit => simulatorModeParams.SecondsToMaxCurrent > 0 && hardwareTimestamp > simulatorModeParams.SecondsToMaxCurrent ? 1 : 0;
		private int FieldCurrentRateOfChangeLimitationActive => 0;
		private int RampInProgress => setpointRamper.IsSetpointRamping ? 1 : 0;

		public void Connect()
		{
			logger.Info($"VSM controller communicator on {ActualResource} is connected.");
		}

		public void Disconnect()
		{
			logger.Info($"VSM controller communicator on {ActualResource} is disconnected.");
		}

		public void Write(string command)
		{
			ThrowIfSimulatingPortClosedException(simulatorModeParams.SecondsToThrowExceptionOnWrite, command);
			var decryptedCommand = decryptor.Decrypt(command);
			// Only the first space separates the command from its arguments, so an argument
			// containing spaces is cut off at the second token.
			var chars = decryptor.ConvertToString(decryptedCommand).Split(Space.ToCharArray());
			var cmd = chars[0];
			string args = chars.Length == 1 ? string.Empty : chars[1];

			if (cmd.Contains(ScpiCommands.QuestionMark))
			{
				if (queries.ContainsKey(cmd))
				{
					// Looks up the registered key spelling, so the reply echoes the canonical name
					// even when the command's case differs.
					var key = queries.FirstOrDefault(x => x.Value == queries[cmd]).Key;
					// The *IDN? reply drops the asterisk from its echoed name.
					var input = key == ScpiCommands.StarIdn + ScpiCommands.QuestionMark ? key.Replace("*", string.Empty) : key;
					var answer = input.Replace(ScpiCommands.QuestionMark, string.Empty) + Space + queries[key](args);
					var encrypt = encryptor.Encrypt(answer);
					if (input.Contains(ScpiCommands.GetDiagnostic + ScpiCommands.QuestionMark)
						&& simulatorModeParams.ForceDecryptionErrorOnGetDiagnosticQuery)
					{
						// Corrupts the ciphertext on purpose so that decryption-failure handling
						// can be exercised.
						encrypt += "garbage";
					}
					responseBuffer.Add(encrypt);
					// Query replies are announced on a pool thread, unlike streamed packets, which
					// are announced on the timer thread.
					Task.Run(() => OnDataReceived());
				}
			}
			else
			{
				if (commands.ContainsKey(cmd))
				{
					// Unknown commands, and unknown queries above, are ignored silently with no
					// reply.
					commands[cmd](args);
				}
			}
		}

		public IEnumerable<byte> ReadByteArray(int count)
		{
			ThrowIfSimulatingPortClosedException(simulatorModeParams.SecondsToThrowExceptionOnRead);
			// Returns everything accumulated by the last BytesAvailable call. The count argument
			// is not used.
			var ret = Encoding.ASCII.GetBytes(returnBuffer.ToString());
			returnBuffer.Clear();
			return ret;
		}

		public void FlushInputBuffer() { }

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (this.disposed)
			{
				return;
			}

			if (disposing)
			{
				shortIntervalTimer.Dispose();
				this.responseBuffer.Dispose();
				logger.Info($"VSM controller communicator on {ActualResource} is disposed.");
				this.disposed = true;
			}
		}

		protected virtual void OnDataReceived()
		{
			// The lock serialises handlers between the timer thread and query reply tasks.
			lock (lockObject)
			{
				try
				{
					DataReceived?.Invoke(this, EventArgs.Empty);
				}
				catch (InstrumentCommunicationException)
				{
					// A port-failure exception thrown by a handler stops streaming instead of
					// propagating into the timer loop.
					StopStreaming(string.Empty);
				}
			}
		}

		private void StartStreaming(string arg)
		{
			// The 10 ms interval matches the 10 ms unit of the packet hardware timestamp.
			shortIntervalTimer.Start(10);
		}

		private void StopStreaming(string arg)
		{
			shortIntervalTimer.Stop();
		}

		private void StartRamp(string arg)
		{
			var args = arg.Split(commaSeparator);
			// The command carries the rate and setpoint in tesla; the simulator works in gauss.
			var rampRate = FieldUnitsExtensions.ConvertTo(FieldUnits.Tesla, FieldUnits.Gauss, double.Parse(args[0], CultureInfo.InvariantCulture));
			var partialSetpoint = FieldUnitsExtensions.ConvertTo(FieldUnits.Tesla, FieldUnits.Gauss, double.Parse(args[1], CultureInfo.InvariantCulture));
			var timeConstant = double.Parse(args[2]);
			var alpha = double.Parse(args[3]);
			setpointRamper.Start(partialSetpoint, rampRate, timeConstant, alpha, hardwareTimestamp);
			fieldMode = FieldMode.ClosedLoop;
		}

		private void StopRamp(string arg)
		{
			setpointRamper.Stop();
		}

		private void DisableField(string arg)
		{
			var timeConstant = vsmControllerConfiguration.FieldRampParameters[FieldRampMode.Normal].TimeConstant;
			var alpha = vsmControllerConfiguration.FieldRampParameters[FieldRampMode.Normal].Alpha;
			// The huge rate makes the linear part effectively instant, so the field falls to zero
			// along the normal-mode exponential tail.
			setpointRamper.Start(0, 1e10, timeConstant, alpha, hardwareTimestamp);
			fieldMode = FieldMode.Disabled;
		}

		private void MagnetFunction(string arg)
		{
			magnetFunction = arg;
		}

		private string MagnetFunctionQuery(string arg)
		{
			return magnetFunction;
		}

		private void LimitFunction(string arg)
		{
			limitFunction = arg;
		}

		private string LimitFunctionQuery(string arg)
		{
			return limitFunction;
		}

		private void FieldPidParams(string arg)
		{
			fieldPidParams = arg;
		}

		private string FieldPidParamsQuery(string arg)
		{
			return fieldPidParams;
		}

		private void FieldManualRange(string arg)
		{
			this.FieldRange = int.Parse(arg);
			fieldRangeMode = FieldRangeMode.Manual;
		}

		private string FieldManualRangeQuery(string arg)
		{
			return this.FieldRange.ToString();
		}

		private void SetFieldRangeMode(string arg)
		{
			// A true SCPI value means Manual, and false means Auto.
			fieldRangeMode = ScpiUtilities.FromScpi(arg) ? FieldRangeMode.Manual : FieldRangeMode.Auto;
		}

		private string FieldRangeModeQuery(string arg)
		{
			return ((int)fieldRangeMode).ToString();
		}

		private static string StarIdnQuery(string arg)
		{
			return "PrisaDex 737 VSM Controller Simulator";
		}

		private string GetDiagnosticQuery(string arg)
		{
			var ret = string.Empty;
			// Enum.Parse throws on an argument that is not a Diagnostics name. Diagnostics other
			// than FieldProgramVoltage return an empty value.
			var diag = (Diagnostics)Enum.Parse(typeof(Diagnostics), arg);
			if (diag == Diagnostics.FieldProgramVoltage)
			{

				ret = simulatorModeParams.ProgramVoltage.ToString("0.000000E+00");
			}

			return ret;
		}

		private string FieldModeQuery(string arg)
		{
			return ((int)fieldMode).ToString();
		}

		private void SetSaturationPointForSimulation(string arg)
		{ }

		private void ShortIntervalTimer_ShortIntervalElapsed(object sender, ShortIntervalElapsedEventArgs e)
		{
			hardwareTimestamp = e.SignalTimestamp;
			// Example: 1.234 s becomes 123 ticks of 10 ms.
			hardwareTimestampIn10Milliseconds = (long)(Math.Round(hardwareTimestamp / .010));
			if (this.fieldRangeMode == FieldRangeMode.Auto)
			{
				// Auto-ranging runs before the packet is built, so FieldRange and the status bit
				// in the packet agree.
				this.FieldRange = GetFieldRange();
			}
			string encryptedPacketStream = CreateEncryptedPacketStream();
			responseBuffer.Add(encryptedPacketStream);
			OnDataReceived();
		}

		private string CreateEncryptedPacketStream()
		{
			// The properties are read in initializer order. Field is computed before Setpoint, so
			// the field clamp uses the previous tick's setpoint.
			var packetStream = new PacketStream(vsmControllerConfiguration)
			{
				Header = '$'.ToString(),
				HardwareTimestampIn10Milliseconds = hardwareTimestampIn10Milliseconds,
				Field = this.CurrentFieldInGaussWithNoise,
				Setpoint = this.FieldSetpointInGauss,
				FieldRange = this.FieldRange,
				FieldStatus = (int)FieldReadingStatus,
				NoHallProbe = NoHallProbe == 1,
				FieldCurrentAtControlLimit = FieldAtControlLimit == 1,
				FieldRateOfChangeLimit = FieldCurrentRateOfChangeLimitationActive == 1,
				FieldRampInProgress = RampInProgress == 1
			};

			var encoded = packetStreamConverter.Encode(packetStream);
			return encryptor.Encrypt(encoded);
		}

		/// <summary>
		/// This simulates a closed port: once the simulated clock passes the configured seconds,
		/// every call of this kind throws. A value of 0 disables it.
		/// </summary>
		private void ThrowIfSimulatingPortClosedException(int seconds, string command = null, [CallerMemberName]string caller = null)
		{
			if (seconds == 0)
			{
				return;
			}

			string commandMessage = command ?? string.Empty;

			if (hardwareTimestamp > seconds)
			{
				var invalidOperationException = new InvalidOperationException("The port is closed.");
				var message = $"{invalidOperationException.GetType()} in {caller}({commandMessage}).\n" +
								$"{invalidOperationException}";
				throw new InstrumentCommunicationException("PrisaDex737", message, invalidOperationException);
			}
		}

		/// <summary>
		/// Picks the narrowest range that still holds the field. Above 35000 G it returns -1,
		/// meaning no range fits.
		/// </summary>
		private int GetFieldRange()
		{
			var fieldMagnitude = Math.Abs(CurrentFieldInGauss);
			if (fieldMagnitude > fieldRangesInGauss[0])
			{
				return -1;
			}

			if (fieldMagnitude > fieldRangesInGauss[1])
			{
				return 0;
			}

			if (fieldMagnitude > fieldRangesInGauss[2])
			{
				return 1;
			}

			return 2;
		}
	}
}
