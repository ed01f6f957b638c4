using System;
using System.Collections.Generic;
using System.Diagnostics;
using MCSPlatformCommon.Drivers;
using ImTools;
using PrisaDex.MCSPlatform.Utilities;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Ioc;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex
{
    public class Ls64XSimulator : IMagnetPowerSupply
    {
        #region Constants

        private const double DefaultMaxCurrent = 70.0;
        private const double DefaultMaxCurrentRampRate = 50.0;
        private const double DefaultRampRate = 20.0;
        private const double DefaultSetCurrent = 0.0;
        /// <summary>
        /// Distance in amps from the setpoint at which the ramp snaps to it and counts as done.
        /// </summary>
        private const double ErrorMargin = 0.003;
        private const double MinCurrentRampRate = 0.0001;

        #endregion

        #region Private Fields

        private readonly List<Tuple<double, double>> rampSegments;
        private readonly Stopwatch stopwatch;
        private bool currentRampCompleteLatched;
        private bool error;
        private int hardwareError;
        private double maxCurrentRampRate;
        /// <summary>
        /// This flag is necessary to keep track of whether we are starting a new ramp.
        /// This is necessary because after prequenching or after ramping down to zero the current
        /// set will already be zero and so we can't know based on current state alone.
        /// </summary>
        private bool newRampStarted;
        private bool on;
        private int operationalError;
        private double outputCurrent;
        private double rampRate;
        private double setCurrent;
        private int programmingModeSetterRequiredAttempts;
        private int programmingModeSetterAttemptCount;
        private ProgrammingMode programmingMode;

        #endregion

        #region Ctors and Dtor

        public Ls64XSimulator(Ls64XSettings settings = null)
        {
            stopwatch = new Stopwatch();
            // Five segments of (current, rate); a current of 0 ends the list. By default one
            // segment up to 70 A at 20 A/s.
            rampSegments = new List<Tuple<double, double>>
            {
                new Tuple<double, double>(DefaultMaxCurrent, DefaultRampRate),
                new Tuple<double, double>(0, 0),
                new Tuple<double, double>(0, 0),
                new Tuple<double, double>(0, 0),
                new Tuple<double, double>(0, 0),
            };

            RampSegmentsEnabled = false;
            CurrentLimit = DefaultMaxCurrent;
            maxCurrentRampRate = DefaultMaxCurrentRampRate;
            rampRate = DefaultRampRate;
            setCurrent = DefaultSetCurrent;
            on = false;
            error = false;
            outputCurrent = DefaultSetCurrent;
            currentRampCompleteLatched = false;
            newRampStarted = false;
            LastIdQueryResponse = $"{(settings == null ? "LSCI,MODEL64x" : settings.InstrumentSignature)} simulated";
            programmingModeSetterRequiredAttempts = 1;
            programmingModeSetterAttemptCount = 0;
        }

        #endregion

        #region Public Properties

        public string LastIdQueryResponse { get; }

        public double CurrentLimit { get; private set; }

        /// <summary>
        /// Reflects the pre-allowable programming mode values that have been set.
        /// </summary>
        public ProgrammingMode ProgrammingMode
        {
            get
            {
                return programmingMode;
            }

            // Takes effect only on the Nth assignment, N being the required attempt count; earlier
            // writes are dropped. With N = 3 the first two writes do nothing.
            set
            {
                programmingModeSetterAttemptCount++;
                if (programmingModeSetterAttemptCount < programmingModeSetterRequiredAttempts)
                    return;

                programmingMode = value;
                programmingModeSetterAttemptCount = 0;
            }
        }

        public double CurrentRampRate
        {
            get
            {
                if (RampSegmentsEnabled)
                    return CalculateRampRate();
                return rampRate;
            }
            // Clamped to [MinCurrentRampRate, max rate], e.g. 80 with a 50 A/s limit becomes 50.
            set { rampRate = value > maxCurrentRampRate ? maxCurrentRampRate : value < MinCurrentRampRate ? MinCurrentRampRate : value; }
        }

        public double OutputCurrent
        {
            get
            {
                UpdateState();
                WriteLine("Current OutputCurrent = " + outputCurrent);
                return outputCurrent;
            }
        }

        public bool RampSegmentsEnabled { get; set; }

        public double SetCurrent
        {
            get { return setCurrent; }
            set
            {
                // Clamped to ±CurrentLimit, e.g. 90 with a 70 A limit becomes 70.
                setCurrent = value <= -CurrentLimit ?
                    -CurrentLimit :
                    value >= CurrentLimit ?
                        CurrentLimit :
                        value;
                // Marks a new ramp so reaching a setpoint equal to the current output still
                // latches done.
                newRampStarted = true;
                // Restart so the next update measures time only from this change.
                stopwatch.Restart();
                WriteLine("Setpoint changed to " + value);
                UpdateState();
            }
        }

        #endregion

        #region Public Methods

        public void ClearError()
        {
            error = false;
            hardwareError = 0;
            operationalError = 0;
        }

        public void ConfigureOutput(bool onOff)
        {
            UpdateState();
            on = onOff;
        }

        public void ConfigureRampSegment(int segment, double current, double currentRampRate)
        {
            // Segment numbers are 1-based; 1 to 5 map to the five entries.
            rampSegments[segment - 1] = new Tuple<double, double>(current, currentRampRate);
        }

        public void Disconnect()
        {

        }

        public double[] GetOutputLimits()
        {
            return new[] { CurrentLimit, maxCurrentRampRate };
        }

        public string Query(string query)
        {
            return "Simulator";
        }

        public string Query(string query, int timeoutInMilliseconds)
        {
            return "Simulator";
        }

        public bool QueryCurrentRampDone()
        {
            UpdateState();
            var result = currentRampCompleteLatched;
            WriteLine($"QueryCurrentRampDone = {result}");
            // Reset "latched" value
            currentRampCompleteLatched = false;
            return result;
        }

        public int[] QueryErrorCodes()
        {
            return error ?
                new[] { hardwareError, operationalError } :
                new[] { 0, 0 };
        }

        public string Read()
        {
            return "Simulator";
        }

        public void SetOutputLimits(double current, double currentRampRate)
        {
            CurrentLimit = current;
            maxCurrentRampRate = currentRampRate;
        }

        public void TriggerErrors(int triggeredHardwareError, int triggeredOperationalError)
        {
            error = true;
            hardwareError = triggeredHardwareError;
            operationalError = triggeredOperationalError;
        }

        /// <summary>
        /// This should be used to simulate Programming Mode being difficult to set (e.g. due to interlock issues).
        /// </summary>
        /// <param name="requiredNumberOfAttempts"></param>
        public void ResetProgrammingModeSetterRequiredAttempts(int requiredNumberOfAttempts)
        {
            programmingModeSetterRequiredAttempts = requiredNumberOfAttempts;
            programmingModeSetterAttemptCount = 0;
        }

        public void Write(string command)
        {
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Rate of the first segment whose current is at least |setpoint|; at a 0 entry the maximum
        /// rate applies. Only reached through CurrentRampRate, which UpdateState does not use.
        /// </summary>
        private double CalculateRampRate()
        {
            double desiredCurrent = Math.Abs(setCurrent);
            for (int i = 0; i < rampSegments.Count; i++)
            {
                if (rampSegments[i].Item1.Equals(0.0))
                    return maxCurrentRampRate;
                if (rampSegments[i].Item1 >= desiredCurrent)
                    return rampSegments[i].Item2;
            }
            throw new InvalidOperationException("Something is messed up with ramp segments.");
        }

        private void UpdateState()
        {
            var desiredCurrent = setCurrent;

            if (desiredCurrent.Equals(outputCurrent))
            {
                // This is a normal completion where current has stabilized at our setpoint
                currentRampCompleteLatched |= newRampStarted;
                newRampStarted = false;
                return;
            }
            newRampStarted = false;

            int signForCurrent = desiredCurrent < outputCurrent ? -1 : 1;
            int signForRamping = Math.Abs(desiredCurrent) < Math.Abs(outputCurrent) ? -1 : 1;
            // With output off, current can only move toward zero; ramping away from zero is held.
            if (signForRamping > 0 && !on)
            {
                stopwatch.Restart();
                return;
            }

            // Example: 500 ms elapsed at 20 A/s going down moves output by -10 A.
            double currentModified = (stopwatch.ElapsedMilliseconds / 1000.0) * rampRate * signForCurrent;
            stopwatch.Restart();
            outputCurrent += currentModified;

            int signAfter = desiredCurrent < outputCurrent ? -1 : 1;
            // A sign flip means the step overshot the setpoint, so the output snaps to it.
            if (Math.Abs(desiredCurrent - outputCurrent) < ErrorMargin || signForCurrent != signAfter)
            {
                // We may have reached our current set point OR
                // We may have modified past the boundary of the setpoint, indicating we need to snap to it.
                outputCurrent = desiredCurrent;
                currentRampCompleteLatched = true;
                WriteLine("Latching currentRampComplete");
            }
        }

        private void WriteLine(string data)
        {
        }

        #endregion
    }
}
