// Stand-in for the host program's PrisaDex.MLInfrastructure library (not to be had): the field
// type and its units, logging and timer contracts, model validation through FluentValidation and
// the small helpers that the parts call.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using FluentValidation;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>Marks types and members that the host's scripts may use.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    public sealed class ScriptableAttribute : Attribute
    {
    }

    /// <summary>A magnetic field value with its units.</summary>
    [DataContract(Namespace = "")]
    public class Field : IEquatable<Field>
    {
        public Field()
        {
        }

        public Field(double? value, FieldUnits units)
        {
            Value = value;
            Units = units;
        }

        [DataMember]
        public double? Value { get; set; }

        [DataMember]
        public FieldUnits Units { get; set; }

        public static Field Tesla(double? value) => new Field(value, FieldUnits.Tesla);

        public static Field Gauss(double? value) => new Field(value, FieldUnits.Gauss);

        public static Field Create(double? value, FieldUnits units) => new Field(value, units);

        /// <summary>The same field in other units (free space: 1 T = 10 kG, 1 G = 1 Oe).</summary>
        public Field ConvertTo(FieldUnits units) =>
            new Field(Value.HasValue ? Value.Value * units.PerTesla() / Units.PerTesla() : (double?)null, units);

        public bool Equals(Field other) =>
            other is not null && Nullable.Equals(Value, other.ConvertTo(Units).Value);

        public override bool Equals(object obj) => Equals(obj as Field);

        public override int GetHashCode() => ConvertTo(FieldUnits.Tesla).Value.GetHashCode();

        /// <summary>A quantity per unit field (such as V/T) expressed per other field units (V/G).</summary>
        public static double ConvertUnitsPerField(double valuePerField, FieldUnits from, FieldUnits to) => to.ConvertTo(from, valuePerField);

        public override string ToString() =>
            Value.HasValue ? $"{Value.Value.ToString("G6", CultureInfo.CurrentCulture)} {Units.Abbreviation()}" : "--";
    }

    /// <summary>A temperature with its units.</summary>
    public class Temperature
    {
        public Temperature(double? value, PrisaDex.MLInfrastructure.Enums.TemperatureUnits units)
        {
            Value = value;
            Units = units;
        }

        public double? Value { get; }

        public PrisaDex.MLInfrastructure.Enums.TemperatureUnits Units { get; }

        public static Temperature Celsius(double value) => new Temperature(value, PrisaDex.MLInfrastructure.Enums.TemperatureUnits.Celsius);

        /// <summary>The same temperature in other units (0 °C = 273.15 K).</summary>
        public Temperature ConvertTo(PrisaDex.MLInfrastructure.Enums.TemperatureUnits units)
        {
            const double ZeroCelsiusInKelvin = 273.15;
            if (units == Units || Value == null)
            {
                return new Temperature(Value, units);
            }

            return new Temperature(units == PrisaDex.MLInfrastructure.Enums.TemperatureUnits.Kelvin ? Value + ZeroCelsiusInKelvin : Value - ZeroCelsiusInKelvin, units);
        }

        public override string ToString() =>
            Value == null ? "--" : $"{Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} {(Units == PrisaDex.MLInfrastructure.Enums.TemperatureUnits.Kelvin ? "K" : "°C")}";
    }

    public static class MathHelper
    {
        public const double Tolerance = 1e-9;

        public static bool AreEqual(this double a, double b) => Math.Abs(a - b) <= Tolerance * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));

        public static bool AreEqual(double? a, double? b) => a.HasValue && b.HasValue ? AreEqual(a.Value, b.Value) : a.HasValue == b.HasValue;

        public static bool AreEqual(this int a, double b) => AreEqual((double)a, b);

        public static bool AreEqual(double a, double? b) => AreEqual((double?)a, b);

        /// <summary>True when the value lies between the limits, both included.</summary>
        public static bool IsWithinRange(this double value, double minimum, double maximum) => value >= minimum && value <= maximum;

        /// <summary>True when a is below b by more than the tolerance.</summary>
        public static bool LessThan(double a, double b) => a < b && !AreEqual(a, b);

        /// <summary>True when a is below b or equal to it within the tolerance.</summary>
        public static bool LessThanOrEqual(double a, double b) => a < b || AreEqual(a, b);

        /// <summary>Equal when both round to the same value at the given number of decimal digits.</summary>
        public static bool AreEqual(double a, double b, int digits) => Math.Round(a, digits) == Math.Round(b, digits);
    }

    public static class Utilities
    {
        /// <summary>Subscribes a property-changed handler (the host keeps it weak; here it is a plain subscription).</summary>
        public static void AddWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler) =>
            source.PropertyChanged += handler;

        public static void RemoveWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler) =>
            source.PropertyChanged -= handler;

        /// <summary>Subscribes an errors-changed handler (the host keeps it weak; here it is a plain subscription).</summary>
        public static void AddWeakDataErrorInfoChangedHandler(INotifyDataErrorInfo source, EventHandler<DataErrorsChangedEventArgs> handler) =>
            source.ErrorsChanged += handler;

        public static void RemoveWeakDataErrorInfoChangedHandler(INotifyDataErrorInfo source, EventHandler<DataErrorsChangedEventArgs> handler) =>
            source.ErrorsChanged -= handler;
    }

    /// <summary>Loads an image that the calling assembly carries; here it names the image it shows.</summary>
    public static class ImageResourceLoader
    {
#if WINDOWS
        /// <summary>The image resource of that name in the calling assembly.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static System.Windows.Controls.Image LoadCallingAssemblyImage(string resourceName) =>
            new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri($"pack://application:,,,/{Assembly.GetCallingAssembly().GetName().Name};component/{resourceName}"))
            };
#else
        public static System.Windows.Controls.Image LoadCallingAssemblyImage(string resourceName) =>
            new System.Windows.Controls.Image { Source = resourceName };
#endif
    }

    public static class CollectionExtensions
    {
        public static void AddRange<T>(this System.Collections.Generic.ICollection<T> collection, System.Collections.Generic.IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }

    public static class EnumExtensions
    {
        private static readonly ConcurrentDictionary<Enum, string> Descriptions = new ConcurrentDictionary<Enum, string>();

        /// <summary>The [Description] text of an enum member, else its name.</summary>
        public static string GetDescription(this Enum value) =>
            Descriptions.GetOrAdd(value, v =>
            {
                var member = v.GetType().GetField(v.ToString(), BindingFlags.Public | BindingFlags.Static);
                return member?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? v.ToString();
            });

        /// <summary>Every member of an enum type as (description, member), as a view's list offers them.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, Enum>> ToList(Type enumType) =>
            Enum.GetValues(enumType).Cast<Enum>().Select(v => new System.Collections.Generic.KeyValuePair<string, Enum>(v.GetDescription(), v)).ToList();
    }

    public static class FieldDisplay
    {
        /// <summary>The field as a pane shows it, e.g. "1.5 kG"; no value shows "--".</summary>
        public static string GetFieldDisplayStringWithUnits(Field field) =>
            field?.Value == null ? "--" : field.Value.Value.ToEngineeringNotationWithUnitPrefix(6) + field.Units.Abbreviation();
    }

    /// <summary>A validation failure as a view shows it, by property.</summary>
    public class DisplayError
    {
        public DisplayError(string propertyName, string message)
        {
            PropertyName = propertyName;
            Message = message;
        }

        public string PropertyName { get; }

        public string Message { get; }

        public override string ToString() => Message;
    }

    /// <summary>
    /// Reads and writes one object as a JSON file that keeps its concrete type, so a file saved
    /// through a base type loads as the type it was.
    /// </summary>
    public static class JsonSerializer<T>
    {
        private static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings
        {
            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
            Formatting = Newtonsoft.Json.Formatting.Indented
        };

        public static T CreateFromFile(string path) =>
            Newtonsoft.Json.JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(path), Settings);

        /// <summary>Writes the file; an existing file is replaced when overwrite is set, unless exceptionOnExists asks for an error.</summary>
        public static void SaveToFile(T value, string path, bool overwrite = true, bool exceptionOnExists = false)
        {
            if (System.IO.File.Exists(path) && (exceptionOnExists || !overwrite))
            {
                if (exceptionOnExists)
                {
                    throw new System.IO.IOException($"The file {path} exists already.");
                }

                return;
            }

            System.IO.File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(value, typeof(T), Settings));
        }
    }

    public static class EngineeringNotationWithUnitPrefix
    {
        [Flags]
        public enum OptionFlags
        {
            None = 0,
            Abbreviated = 1,
            SignStrip = 2,
            HideNumberWhenPrefixIsUnity = 4,
            UseThreeCharacterExponentNotationAsNecessary = 8,

            /// <summary>The shortest text: trailing zeros dropped (as every form here does).</summary>
            ShortFormat = 16
        }

        private static readonly string[] Prefixes = { "p", "n", "µ", "m", string.Empty, "k", "M", "G", "T" };

        /// <summary>
        /// The value with an SI prefix, e.g. 0.0005 becomes "500µ", to the number of significant
        /// digits; the prefixes may be limited to those listed. SignStrip drops the sign; the unity
        /// prefix is written as nothing (HideNumberWhenPrefixIsUnity asks for that).
        /// </summary>
        public static string ToEngineeringNotationWithUnitPrefix(this double value, int significantDigits, OptionFlags flags = OptionFlags.None, string allowedPrefixes = null)
        {
            if (flags.HasFlag(OptionFlags.SignStrip))
            {
                value = Math.Abs(value);
            }

            var exponent = value == 0 || double.IsNaN(value) || double.IsInfinity(value) ? 0 : (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3) * 3;
            exponent = Math.Max(-12, Math.Min(12, exponent));
            while (allowedPrefixes != null && exponent != 0 && !allowedPrefixes.Contains(Prefixes[exponent / 3 + 4]))
            {
                exponent += exponent > 0 ? -3 : 3;
            }

            var scaled = value / Math.Pow(10, exponent);
            var prefix = Prefixes[exponent / 3 + 4];
            var digitsBeforePoint = scaled == 0 ? 1 : (int)Math.Floor(Math.Log10(Math.Abs(scaled))) + 1;
            var decimals = Math.Max(0, significantDigits - digitsBeforePoint);
            return Math.Round(scaled, decimals).ToString("0." + new string('#', decimals), CultureInfo.CurrentCulture) + prefix;
        }
    }

    /// <summary>Base of the parts' FluentValidation validators.</summary>
    public abstract class FluentValidator<T> : AbstractValidator<T>
    {
    }
}

namespace PrisaDex.MLInfrastructure.Enums
{
    public enum FieldUnits
    {
        [Description("T")]
        Tesla,

        [Description("G")]
        Gauss,

        [Description("Oe")]
        Oersted,

        [Description("A/m")]
        AmpsPerMeter,

        [Description("kOe")]
        Kilooersted
    }

    public static class FieldUnitsExtensions
    {
        public static Field CreateField(this FieldUnits units, double? value) => new Field(value, units);


        public static string Abbreviation(this FieldUnits units) => units.GetDescription();

        /// <summary>How many of these units make one tesla in free space (1 T = 10 kG = 10 kOe = 10^7/(4π) A/m).</summary>
        internal static double PerTesla(this FieldUnits units) => units switch
        {
            FieldUnits.Tesla => 1.0,
            FieldUnits.AmpsPerMeter => 1.0e7 / (4 * Math.PI),
            FieldUnits.Kilooersted => 10.0,
            _ => 1.0e4
        };

        /// <summary>A value in these units expressed in other units.</summary>
        public static double ConvertTo(this FieldUnits from, FieldUnits to, double value) => value * to.PerTesla() / from.PerTesla();
    }

    public enum TemperatureUnits
    {
        Celsius,
        Kelvin
    }

    public enum Category
    {
        Debug,
        Info,
        Warn,
        Error,
        Exception,
        Operational,
        InfoStatus
    }

    public enum Priority
    {
        None,
        Low,
        Medium,
        High
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    using PrisaDex.MLInfrastructure.Enums;

    public interface ILoggerFacade
    {
        void Log(string message, Category category = Category.Info, Priority priority = Priority.None);
    }

    /// <summary>The host's message boxes and file dialogs.</summary>
    public interface ICommonDialogService
    {
        void ShowMessageBox(object owner, string message);

        System.Windows.MessageBoxResult ShowMessageBox(object owner, string message, System.Windows.MessageBoxButton buttons,
            System.Windows.MessageBoxImage image, System.Windows.MessageBoxResult defaultResult);

        void ShowErrorDialog(object owner, string caption, string message, System.Windows.MessageBoxImage image, string details = "", object context = null);

        System.Windows.MessageBoxResult ShowSaveDontSaveMessageBox(object owner, string message, string caption);

        bool ShowOpenFileDialog(object owner, string fileName, string extension, string filter, string initialDirectory, out string path);

        bool ShowSaveFileDialog(object owner, string defaultPath, string defaultExt, string filter, bool overwritePrompt, out string path);
    }

    /// <summary>Shows one kind of dialog window with the data context it is given.</summary>
    public interface ITypedDialogService<TDialog>
    {
        object DialogDataContext { set; }

        bool? ShowDialog(object owner);
    }

    /// <summary>Runs an action on the user interface's thread.</summary>
    public interface IDispatcherService
    {
        void Invoke(Action action);
    }

    /// <summary>A timer raising Tick every Interval while started.</summary>
    public interface ITimer
    {
        TimeSpan Interval { get; set; }

        bool IsEnabled { get; }

        event EventHandler Tick;

        void Start();

        void Stop();
    }
}

namespace PrisaDex.MLInfrastructure.Types
{
    public enum DataType
    {
        Double,
        Float,
        Int32,
        Field,
        String,
        Temperature,
        Int
    }

    /// <summary>A list of numbers compared value by value, written as "a,b,c".</summary>
    public class CollectionOfDouble : System.Collections.Generic.List<double>
    {
        public bool AreEqual(CollectionOfDouble other) =>
            other != null && other.Count == Count && this.Zip(other, (a, b) => a.AreEqual(b)).All(equal => equal);

        public override string ToString() => string.Join(",", this.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
    }
}

namespace PrisaDex.MLInfrastructure.Exceptions
{
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The instrument attached is not the one the device's settings expect.</summary>
    public class InvalidInstrumentConfigurationException : Exception
    {
        public InvalidInstrumentConfigurationException(string instrumentSignature, string message)
            : base(message) => InstrumentSignature = instrumentSignature;

        public string InstrumentSignature { get; }
    }
}

namespace PrisaDex.MLInfrastructure.InstrumentDriverCore
{
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>An instrument driver's own log.</summary>
    public interface ILogger
    {
        void Debug(string message);

        void Info(string message);

        void Error(string message);

        void Fatal(string message);
    }

    /// <summary>An <see cref="ILogger"/> that writes to a log4net logger.</summary>
    public class Logger : ILogger
    {
        private readonly log4net.ILog log;

        public Logger(log4net.ILog log) => this.log = log;

        public void Debug(string message) => log.Debug(message);

        public void Info(string message) => log.Info(message);

        public void Error(string message) => log.Error(message);

        public void Fatal(string message) => log.Fatal(message);
    }

    /// <summary>The time now, as the driver stamps what it receives.</summary>
    public interface ITimestamp
    {
        DateTime SystemTimestamp { get; }

        string SystemTimestampText { get; }
    }

    /// <summary>A monotonic clock: the start time plus a running stopwatch.</summary>
    public class Timestamp : ITimestamp
    {
        private readonly DateTime start;
        private readonly Stopwatch running;

        public Timestamp(DateTime start, Stopwatch running)
        {
            this.start = start;
            this.running = running;
        }

        public DateTime SystemTimestamp => start + running.Elapsed;

        public string SystemTimestampText => SystemTimestamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }
}

namespace PrisaDex.MLInfrastructure.Models
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Runtime.CompilerServices;
    using FluentValidation.Results;
    using PrisaDex.MLInfrastructure.Events;

    /// <summary>
    /// A bindable model that validates itself: ValidateModel runs Validate and publishes the
    /// failures as Errors and through INotifyDataErrorInfo; the errors of its child models count
    /// as its own.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class ModelBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        private ObservableCollection<DisplayError> errors;
        private ObservableCollection<ModelBase> childModels;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>Models whose errors count as this one's.</summary>
        public ObservableCollection<ModelBase> ChildModels => childModels ??= new ObservableCollection<ModelBase>();

        /// <summary>The failures of the last validation, as views show them.</summary>
        public ObservableCollection<DisplayError> Errors => errors ??= new ObservableCollection<DisplayError>();

        public bool HasErrors => Errors.Count > 0 || ChildModels.Any(c => c != null && c.HasErrors);

        public IEnumerable GetErrors(string propertyName) =>
            Errors.Where(e => string.IsNullOrEmpty(propertyName) || e.PropertyName == propertyName).Select(e => e.Message).ToList();

        /// <summary>Runs the model's validator (a null result counts as valid) and publishes its failures.</summary>
        public ValidationResult ValidateModel()
        {
            var result = Validate() ?? new ValidationResult();
            var changed = Errors.Select(e => e.PropertyName).ToList();
            Errors.Clear();
            foreach (var failure in result.Errors)
            {
                FormatErrorForDisplay(failure);
                changed.Add(failure.PropertyName);
            }

            foreach (var name in changed.Distinct())
            {
                OnErrorsChanged(new DataErrorsChangedEventArgs(name));
            }

            RaisePropertyChanged(nameof(HasErrors));
            return result;
        }

        protected virtual ValidationResult Validate() => new ValidationResult();

        /// <summary>Turns one failure into the error a view shows.</summary>
        protected virtual void FormatErrorForDisplay(ValidationFailure failure) =>
            Errors.Add(new DisplayError(failure.PropertyName, failure.ErrorMessage));

        protected void OnErrorsChanged(DataErrorsChangedEventArgs e) => ErrorsChanged?.Invoke(this, e);

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>An observable collection that also tells when one of its items changed.</summary>
    public class ObservableCollectionWithItemChanged<T> : ObservableCollection<T>
    {
        public ObservableCollectionWithItemChanged()
        {
        }

        public ObservableCollectionWithItemChanged(IEnumerable<T> items)
            : base(items)
        {
        }

        public event EventHandler<ItemChangedEventArgs<T>> ItemChanged;

        protected void RaiseItemChanged(T item) => ItemChanged?.Invoke(this, new ItemChangedEventArgs<T>(item));
    }
}

namespace PrisaDex.MLInfrastructure.ViewModels
{
    using Prism.Mvvm;

    /// <summary>A view model over one model object.</summary>
    public abstract class ModelBaseViewModel<T> : BindableBase
    {
        private T model;

        public T Model
        {
            get => model;
            set => SetProperty(ref model, value);
        }
    }
}

namespace PrisaDex.MLInfrastructure.Events
{
    public class ItemChangedEventArgs<T> : EventArgs
    {
        public ItemChangedEventArgs(T item) => Item = item;

        public T Item { get; }
    }
}

namespace PrisaDex.MLInfrastructure.Services
{
    using System.Collections.Generic;

    public static class UniqueIdService
    {
        private static readonly Dictionary<string, int> Counters = new Dictionary<string, int>();

        /// <summary>The next number in the named sequence, starting at 1.</summary>
        public static int GetNextId(string sequence)
        {
            lock (Counters)
            {
                Counters.TryGetValue(sequence, out var last);
                Counters[sequence] = ++last;
                return last;
            }
        }
    }
}

namespace PrisaDex.MLInfrastructure.PrismExtensions
{
    using Prism.Ioc;
    using Prism.Regions;

    public static class PrismExtensions
    {
        /// <summary>A child container: it resolves what its parent holds and keeps its own registrations.</summary>
        public static IContainerExtension CreateChild(this IContainerProvider container) =>
            ((UnityContainerExtension)container).CreateChildContainer();

        /// <summary>Registers a factory delegate that the container hands to constructors asking for it.</summary>
        public static void RegisterCustomFactory<T>(this IContainerProvider container, Func<T> factory) =>
            ((IContainerRegistry)container).RegisterInstance(factory());
    }

    public static class NavigationUtility
    {
        /// <summary>The navigation callback that the settings pages pass: a failed navigation is logged.</summary>
        public static void Callback(NavigationResult result)
        {
            if (result.Error != null)
            {
                ContainerLocator.Container?.Resolve<Interfaces.ILoggerFacade>()
                    .Log($"Navigation failed: {result.Error.Message}", Category.Exception);
            }
        }
    }
}
