using FluentValidation.Results; 
using PrisaDex.MLInfrastructure.Models; 

namespace PrisaDex 
{ 
    /// <summary> 
    /// Defines a ramp segment for the LS643x CVS. 
    /// </summary> 
    public class Ls64XSegment : ModelBase 
    { 
        private double amplitude; 
        private double rampRate; 

        /// <summary> 
        /// Initializes a new instance of the <see cref="Ls64XSegment" /> class. 
        /// </summary> 
        /// <param name="segmentAmplitude">The segment amplitude.</param> 
        /// <param name="segmentRampRate">The segment ramp rate.</param> 
        public Ls64XSegment(double segmentAmplitude, double segmentRampRate) 
        { 
            // The values go through the property setters, so change notification and validation
            // hooks run from construction onward.
            CurrentAmplitudeInAmps = segmentAmplitude; 
            RampRateInAmpsPerSecond = segmentRampRate; 
        } 

        /// <summary> 
        /// Gets or sets the magnet current in engineering units (amperes A).
        /// </summary> 
        public double CurrentAmplitudeInAmps 
        { 
            get { return amplitude; } 
            set { SetProperty(ref amplitude, value); } 
        } 

        /// <summary> 
        /// Gets or sets the magnet current ramp rate in engineering units (amperes per second A/s).
        /// </summary> 
        public double RampRateInAmpsPerSecond 
        { 
            get { return rampRate; } 
            set { SetProperty(ref rampRate, value); } 
        } 

        /// <inheritdoc /> 
        protected override ValidationResult Validate() 
        { 
            // Every segment always validates as valid. No range is enforced on amplitude or rate.
            return new ValidationResult(); 
        } 
    } 
} 
