// The host stand-in's commands, one a line (see the README): add devices, connect them, get, set
// and call members of a device, of the view model of its monitor pane or settings tab or of a
// service of the host's container, run a
// command in the background and cancel a device's long operations (the host's abort), run its
// finish operation, list its data channels, answer dialogs and wait.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.HostStandIn
{
    public sealed class ScriptRunner
    {
        private const string SettingsRegion = "DeviceSettingsTabRegion";
        private readonly HostApp host;
        private readonly Dictionary<IDriver, object> settingsTabs = new Dictionary<IDriver, object>();
        private object lastResult;

        private CancellationTokenSource scriptToken = new CancellationTokenSource();

        public ScriptRunner(HostApp host) => this.host = host;

        /// <summary>The reference to an added device, as the settings' device pickers make it.</summary>
        public static Func<string, PrisaDex.MCSPlatform.Models.DeviceInfoReference> DeviceReference { get; set; }

        public int Run(TextReader input)
        {
            var failures = 0;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                var tolerated = line.StartsWith("try ", StringComparison.Ordinal);
                host.Output.Line("> " + line);
                try
                {
                    var result = Execute(tolerated ? line.Substring(4) : line);
                    if (result != null)
                    {
                        host.Output.Line(result);
                    }
                }
                catch (Exception ex)
                {
                    var inner = ex is TargetInvocationException or AggregateException ? ex.GetBaseException() : ex;
                    host.Output.Line($"error: {inner.GetType().Name}: {inner.Message}");
                    if (!tolerated)
                    {
                        failures++;
                    }
                }
            }

            return failures;
        }

        /// <summary>
        /// Runs one command and returns what it prints, or null. The command runs as on the host's
        /// user interface thread: what it posts back (progress reports, continuations) runs on the
        /// host's dispatcher thread, one at a time, in order.
        /// </summary>
        public string Execute(string line)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(host.UserInterface);
            try
            {
                return ExecuteCommand(line);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private string ExecuteCommand(string line)
        {
            var words = Split(line);
            var verb = words[0].ToLowerInvariant();
            if (verb != "add" && verb != "answer" && verb != "file")
            {
                // The leading add commands are the system configuration (answers for the dialogs
                // to come may stand among them).
                host.DevicesAdded();
            }

            switch (verb)
            {
                case "add":
                    var values = words.Skip(3).Select(w => w.Split('=', 2)).Select(p => new KeyValuePair<string, string>(p[0], p.Length > 1 ? p[1] : string.Empty));
                    var added = host.AddDevice(words[1], words[2], values);
                    return $"added {added.Name} ({added.DriverName})";
                case "connect":
                case "disconnect":
                    var device = host.Device(words[1]);
                    device.Connected = verb == "connect";
                    // The pane's connection switch: the pane refreshes while its device is connected.
                    var pane = host.Panes.TemplateOf(device);
                    if (device.Connected)
                    {
                        pane?.RefreshTimer.Start();
                    }
                    else
                    {
                        pane?.RefreshTimer.Stop();
                    }

                    return $"{device.Name} connected: {device.Connected}";
                case "get":
                    lastResult = GetPath(Target(words[1]), words[2], words[1]);
                    return Format(lastResult);
                case "set":
                    var (owner, member) = Parent(Target(words[1]), words[2], words[1]);
                    var text = string.Join(" ", words.Skip(3));
                    if (text.StartsWith("@", StringComparison.Ordinal))
                    {
                        var property = FindProperty(owner, member);
                        var referenced = ConvertArgument(text, property.PropertyType);
                        Unwrapped(() =>
                        {
                            property.SetValue(owner, referenced);
                            return null;
                        });
                    }
                    else
                    {
                        SetMember(owner, member, text);
                    }

                    return $"{words[2]} = {Format(GetMember(owner, member))}";
                case "call":
                    var (callOwner, callMember) = Parent(Target(words[1]), words[2], words[1]);
                    return Format(Call(callOwner, callMember, words.Skip(3).ToArray()));
                case "start":
                    var background = line.Substring(line.IndexOf(' ') + 1);
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            host.Output.Line($"[done] {background}: {Execute(background)}");
                        }
                        catch (Exception ex)
                        {
                            host.Output.Line($"[failed] {background}: {ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message}");
                        }
                    });
                    return $"started {background}";
                case "cancel" when words[1] == "token":
                    scriptToken.Cancel();
                    scriptToken = new CancellationTokenSource();
                    return "token cancelled";
                case "cancel":
                    host.Device(words[1]).CancelLongRunningProcesses();
                    return $"{words[1]} cancelled";
                case "finish":
                    var finish = host.Device(words[1]).GetFinishOperation();
                    host.Output.Line($"finish {finish.InstrumentName}: {finish.Description}");
                    finish.Execute(CancellationToken.None);
                    return "finish done";
                case "feed":
                    var name = host.Device(words[1]).Name;
                    return string.Join(Environment.NewLine, host.Feed.ChannelsOf(name).Select(c => $"{c.ChannelName} = {Format(c.Value)}"));
                case "closedialog":
                    host.Dialogs.CloseDialog((Prism.Services.Dialogs.ButtonResult)Enum.Parse(typeof(Prism.Services.Dialogs.ButtonResult), words[1], true));
                    return null;
                case "answer":
                    host.Dialogs.Answer(words[1]);
                    return null;
                case "file":
                    host.Dialogs.File(Path.GetFullPath(words[1]));
                    return null;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                    return null;
                case "echo":
                    return string.Join(" ", words.Skip(1));
                case "devices":
                    return string.Join(Environment.NewLine, host.Devices.Select(d => $"{d.Name} ({d.DriverName}) connected: {d.Connected}"));
                case "drivers":
                    return string.Join(Environment.NewLine, host.Drivers.Drivers.Select(d => $"{d.DriverName}: {d.Description}"));
                case "modules":
                    return string.Join(", ", host.LoadedModules);
                default:
                    throw new ArgumentException($"Unknown command '{words[0]}'.");
            }
        }

        /// <summary>What a target names: a device, or its pane template, pane view model, settings tab view model or settings object.</summary>
        public object Target(string target)
        {
            var parts = target.Split('/', 2);
            if (parts[0] == "service" && parts.Length == 2)
            {
                return host.Service(parts[1]);
            }

            if (parts[0] == "utility" && parts.Length == 2)
            {
                return host.Utilities.Open(parts[1]);
            }

            if (target == "dialog")
            {
                return host.Dialogs.OpenDialog ?? throw new InvalidOperationException("No dialog is open.");
            }

            var device = host.Device(parts[0]);
            if (parts.Length == 1)
            {
                return device;
            }

            switch (parts[1])
            {
                case "template":
                    return host.Panes.TemplateOf(device) ?? throw new InvalidOperationException($"{device.Name} has no monitor pane.");
                case "pane":
                    return host.Panes.TemplateOf(device)?.ViewModel ?? throw new InvalidOperationException($"{device.Name} has no monitor pane view model.");
                case "deviceSettings":
                    return device.Settings;
                case "settings":
                    if (!settingsTabs.TryGetValue(device, out var tab))
                    {
                        device.Settings.ShowProperties(host.Regions, device.Settings);
                        tab = host.Regions.ActiveViewModel(SettingsRegion) ?? throw new InvalidOperationException($"{device.Name} has no settings tab.");
                        settingsTabs[device] = tab;
                    }

                    return tab;
                case var view when view.StartsWith("as/"):
                    var type = device.GetType().GetInterfaces().FirstOrDefault(i => i.Name == view[3..])
                        ?? throw new ArgumentException($"{device.Name} is no {view[3..]}.");
                    return new InterfaceView(device, type);
                default:
                    throw new ArgumentException($"Unknown target '{parts[1]}'.");
            }
        }

        public static void SetMember(object owner, string name, string text)
        {
            var property = FindProperty(owner, name);
            var value = Convert(text, property.PropertyType);
            Unwrapped(() =>
            {
                property.SetValue(owner, value);
                return null;
            });
        }

        /// <summary>Runs a reflected call and rethrows what the member itself threw.</summary>
        private static object Unwrapped(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public static object Convert(string text, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                return text == "null" ? null : Convert(text, underlying);
            }

            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }

            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }

            if (type == typeof(Field))
            {
                return ParseField(text);
            }

            if (type == typeof(PrisaDex.MCSPlatform.Models.DeviceInfoReference))
            {
                // A device picker's choice: the device named.
                return DeviceReference(text);
            }

            if (type == typeof(CancellationToken) && text == "none")
            {
                return CancellationToken.None;
            }

            if (type == typeof(TimeSpan))
            {
                return TimeSpan.FromSeconds(double.Parse(text, CultureInfo.InvariantCulture));
            }

            if (type.IsArray)
            {
                var items = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (var i = 0; i < items.Length; i++)
                {
                    array.SetValue(Convert(items[i], type.GetElementType()), i);
                }

                return array;
            }

            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public static string Format(object value) => value switch
        {
            null => "null",
            string text => text,
            double number => number.ToString("G10", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            IEnumerable sequence => "[" + string.Join(", ", sequence.Cast<object>().Select(Format)) + "]",
            _ => value.ToString()
        };

        private static Field ParseField(string text)
        {
            var match = Regex.Match(text.Trim(), @"^([-+]?[0-9.]+(?:[eE][-+]?[0-9]+)?)\s*([A-Za-z]*)$");
            if (!match.Success)
            {
                throw new FormatException($"'{text}' is not a field such as 1.5T or 200G.");
            }

            var units = match.Groups[2].Value.ToLowerInvariant() switch
            {
                "" or "t" or "tesla" => FieldUnits.Tesla,
                "g" or "gauss" => FieldUnits.Gauss,
                "oe" or "oersted" => FieldUnits.Oersted,
                var other => throw new FormatException($"Unknown field units '{other}'.")
            };
            return new Field(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), units);
        }

        /// <summary>An argument: "null", or a value of the parameter's type.</summary>
        private object ConvertArgument(string text, Type type)
        {
            if (text.StartsWith("@", StringComparison.Ordinal))
            {
                var reference = text.Substring(1).Split(':', 2);
                var referenced = reference[0] == "last" ? lastResult : Target(reference[0]);
                return reference.Length == 1 ? referenced : GetPath(referenced, reference[1], reference[0]);
            }

            if (type == typeof(CancellationToken) && text == "token")
            {
                // The script's own token, cancelled by 'cancel token'.
                return scriptToken.Token;
            }

            return text == "null" && !type.IsValueType ? null : Convert(text, type);
        }

        private static PropertyInfo FindProperty(object owner, string name) =>
            owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.Name == name)
                .OrderByDescending(p => p.DeclaringType == owner.GetType())
                .FirstOrDefault()
            ?? throw new ArgumentException($"{owner.GetType().Name} has no property '{name}'.");

        private object GetMember(object owner, string name)
        {
            if (int.TryParse(name, out var index) && owner is IEnumerable items)
            {
                return items.Cast<object>().ElementAt(index);
            }

            var property = owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == name);
            return property != null ? Unwrapped(() => property.GetValue(owner)) : Call(owner, name, Array.Empty<string>());
        }

        /// <summary>Presses a command property, or calls the method whose parameters the arguments convert to.</summary>
        private object Call(object owner, string name, string[] args)
        {
            var property = owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == name);
            if (property != null && typeof(ICommand).IsAssignableFrom(property.PropertyType))
            {
                var command = (ICommand)property.GetValue(owner);
                var parameter = args.Length > 0 ? string.Join(" ", args) : null;
                if (!command.CanExecute(parameter))
                {
                    throw new InvalidOperationException($"{name} is disabled.");
                }

                command.Execute(parameter);
                return $"{name} pressed";
            }

            foreach (var method in owner.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == name))
            {
                var parameters = method.GetParameters();
                var inputs = parameters.Where(p => !p.IsOut).ToArray();
                if (inputs.Length != args.Length)
                {
                    continue;
                }

                var converted = new object[parameters.Length];
                try
                {
                    var next = 0;
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        converted[i] = parameters[i].IsOut ? null : ConvertArgument(args[next++], parameters[i].ParameterType);
                    }
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or ArgumentException or OverflowException)
                {
                    continue;
                }

                var result = Unwrapped(() => method.Invoke(owner, converted));
                if (result is System.Threading.Tasks.Task task)
                {
                    task.Wait();
                    result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
                }

                var outParameters = parameters.Where(p => p.IsOut).ToList();
                lastResult = outParameters.Count == 1 ? converted[outParameters[0].Position] : result;
                var outputs = parameters.Where(p => p.IsOut).Select(p => $"{p.Name} = {Format(converted[p.Position])}").ToList();
                var text = method.ReturnType == typeof(void) ? $"{name} done" : Format(result);
                return outputs.Count == 0 ? (method.ReturnType == typeof(void) ? text : result) : string.Join("; ", new[] { text }.Concat(outputs));
            }

            throw new ArgumentException($"{owner.GetType().Name} has no method '{name}' taking {args.Length} argument(s) of those types.");
        }

        private static void CheckScriptable(object owner, string name)
        {
            if (owner is not IDriver)
            {
                return;
            }

            var members = owner.GetType().GetMember(name, BindingFlags.Public | BindingFlags.Instance);
            if (!members.Any(m => Attribute.IsDefined(m, typeof(ScriptableAttribute), true)))
            {
                throw new InvalidOperationException($"{owner.GetType().Name}.{name} is not scriptable.");
            }
        }

        private object GetPath(object target, string path, string targetName)
        {
            var (owner, member) = Parent(target, path, targetName);
            return GetMember(owner, member);
        }

        /// <summary>Walks a dotted member path to the object holding its last member; a device's first member must be scriptable.</summary>
        private (object Owner, string Member) Parent(object target, string path, string targetName)
        {
            var names = path.Split('.');
            if (target is InterfaceView view)
            {
                // A device seen as one of its interfaces, the way other parts' code calls it.
                if (!new[] { view.Type }.Concat(view.Type.GetInterfaces()).Any(i => i.GetMember(names[0]).Length > 0))
                {
                    throw new InvalidOperationException($"{view.Type.Name} has no member '{names[0]}'.");
                }

                target = view.Device;
            }
            else
            {
                CheckScriptable(target, names[0]);
            }

            var owner = target;
            foreach (var name in names.Take(names.Length - 1))
            {
                owner = GetMember(owner, name) ?? throw new InvalidOperationException($"{targetName} {name} is null.");
            }

            return (owner, names[^1]);
        }

        private static string[] Split(string line) =>
            Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
    }

    /// <summary>A device as one of its interfaces: only that interface's members are reachable.</summary>
    public sealed record InterfaceView(object Device, Type Type);
}
