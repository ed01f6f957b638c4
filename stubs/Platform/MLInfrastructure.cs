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

        public static Field Tesla(double value) => new Field(value, FieldUnits.Tesla);

        public static Field Gauss(double value) => new Field(value, FieldUnits.Gauss);

        public static Field Create(double? value, FieldUnits units) => new Field(value, units);

        /// <summary>The same field in other units (free space: 1 T = 10 kG, 1 G = 1 Oe).</summary>
        public Field ConvertTo(FieldUnits units) =>
            new Field(Value.HasValue ? Value.Value * units.PerTesla() / Units.PerTesla() : (double?)null, units);

        public bool Equals(Field other) =>
            other is not null && Nullable.Equals(Value, other.ConvertTo(Units).Value);

        public override bool Equals(object obj) => Equals(obj as Field);

        public override int GetHashCode() => ConvertTo(FieldUnits.Tesla).Value.GetHashCode();

        public override string ToString() =>
            Value.HasValue ? $"{Value.Value.ToString("G6", CultureInfo.CurrentCulture)} {Units.Abbreviation()}" : "--";
    }

    public static class MathHelper
    {
        public const double Tolerance = 1e-9;

        public static bool AreEqual(this double a, double b) => Math.Abs(a - b) <= Tolerance * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));

        public static bool AreEqual(double? a, double? b) => a.HasValue && b.HasValue ? AreEqual(a.Value, b.Value) : a.HasValue == b.HasValue;

        /// <summary>Equal when both round to the same value at the given number of decimal digits.</summary>
        public static bool AreEqual(double a, double b, int digits) => Math.Round(a, digits) == Math.Round(b, digits);
    }

    public static class Utilities
    {
        /// <summary>Subscribes a handler that does not keep its target alive.</summary>
        public static void AddWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            if (handler.Target == null)
            {
                source.PropertyChanged += handler;
                return;
            }

            var target = new WeakReference(handler.Target);
            var method = handler.Method;
            PropertyChangedEventHandler forwarder = null;
            forwarder = (sender, e) =>
            {
                var alive = target.Target;
                if (alive == null)
                {
                    source.PropertyChanged -= forwarder;
                    return;
                }

                method.Invoke(alive, new[] { sender, e });
            };
            source.PropertyChanged += forwarder;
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
        [Description("Tesla")]
        Tesla,

        [Description("Gauss")]
        Gauss,

        [Description("Oersted")]
        Oersted
    }

    public static class FieldUnitsExtensions
    {
        public static Field CreateField(this FieldUnits units, double value) => new Field(value, units);

        public static string Abbreviation(this FieldUnits units) => units switch
        {
            FieldUnits.Tesla => "T",
            FieldUnits.Gauss => "G",
            _ => "Oe"
        };

        /// <summary>How many of these units make one tesla in free space.</summary>
        internal static double PerTesla(this FieldUnits units) => units == FieldUnits.Tesla ? 1.0 : 1.0e4;
    }

    public enum Category
    {
        Debug,
        Info,
        Warn,
        Exception,
        Operational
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
        void Log(string message, Category category, Priority priority = Priority.None);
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
        Int32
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
}

namespace PrisaDex.MLInfrastructure.Models
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using FluentValidation.Results;

    /// <summary>
    /// A bindable model that validates itself: ValidateModel runs Validate and publishes the
    /// failures through INotifyDataErrorInfo.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class ModelBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        [NonSerialized]
        private Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool HasErrors => Errors.Count > 0;

        public ValidationResult ValidationResult { get; private set; } = new ValidationResult();

        private Dictionary<string, List<string>> Errors => errors ??= new Dictionary<string, List<string>>();

        public IEnumerable GetErrors(string propertyName) =>
            Errors.TryGetValue(propertyName ?? string.Empty, out var list) ? list : Enumerable.Empty<string>();

        /// <summary>Runs the model's validator and publishes its failures by property.</summary>
        public ValidationResult ValidateModel()
        {
            var result = Validate() ?? new ValidationResult();
            var changed = Errors.Keys.ToList();
            Errors.Clear();
            foreach (var failure in result.Errors)
            {
                var key = failure.PropertyName ?? string.Empty;
                if (!Errors.TryGetValue(key, out var list))
                {
                    Errors[key] = list = new List<string>();
                }

                list.Add(failure.ErrorMessage);
                changed.Add(key);
            }

            ValidationResult = result;
            foreach (var key in changed.Distinct())
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(key));
            }

            RaisePropertyChanged(nameof(HasErrors));
            return result;
        }

        protected virtual ValidationResult Validate() => new ValidationResult();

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
