// Stand-in for Prism.Ioc (Prism is not served): the container interfaces that the parts call,
// handed on to the served Unity container, and ContainerLocator.
using System;
using System.Linq;
using Unity;
using Unity.Lifetime;

namespace Prism.Ioc
{
    /// <summary>
    /// Declares the container contracts the program calls and implements them over a Unity
    /// container that registers itself under all three interfaces, so classes it builds can ask for
    /// the container. For an unregistered concrete class with two or more public constructors,
    /// Resolve first registers the longest constructor whose parameters are all registered, a Func
    /// of a type, or a concrete class other than string or a delegate. ContainerLocator keeps
    /// whichever provider was last set. The navigation and dialog helpers register each view as
    /// object under a name (its class name by default) and record its view model in a shared
    /// dictionary keyed by that name.
    /// </summary>
    public interface IContainerProvider
    {
        object Resolve(Type type);

        object Resolve(Type type, string name);

        T Resolve<T>();
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;

        IContainerRegistry Register<T>();

        IContainerRegistry Register<T>(Func<IContainerProvider, T> factoryMethod);

        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry Register(Type from, Type to, string name);

        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        IContainerRegistry RegisterSingleton<T>();

        IContainerRegistry RegisterInstance<T>(T instance);

        IContainerRegistry RegisterInstance(Type type, object instance);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    /// <summary>The container of the running program, as Prism exposes it.</summary>
    public static class ContainerLocator
    {
        public static IContainerProvider Container { get; private set; }

        public static void SetContainer(IContainerProvider container) => Container = container;
    }

    /// <summary>An <see cref="IContainerExtension"/> over a Unity container.</summary>
    public sealed class UnityContainerExtension : IContainerExtension
    {
        public UnityContainerExtension()
            : this(new UnityContainer())
        {
        }

        private UnityContainerExtension(IUnityContainer container)
        {
            Instance = container;
            Instance.RegisterInstance<IContainerProvider>(this);
            Instance.RegisterInstance<IContainerRegistry>(this);
            Instance.RegisterInstance<IContainerExtension>(this);
        }

        public IUnityContainer Instance { get; }


        /// <summary>A child container that resolves what this one holds and keeps its own registrations.</summary>
        public UnityContainerExtension CreateChildContainer() => new UnityContainerExtension(Instance.CreateChildContainer());

        public object Resolve(Type type)
        {
            SelectConstructor(type);
            return Instance.Resolve(type);
        }

        public object Resolve(Type type, string name) => Instance.Resolve(type, name);

        public T Resolve<T>() => (T)Resolve(typeof(T));

        /// <summary>
        /// For an unregistered class with several constructors, the longest one whose parameters
        /// can all be resolved is the one used (registered types, Func of a type, concrete
        /// classes), as the program's container chooses.
        /// </summary>
        private void SelectConstructor(Type type)
        {
            if (!type.IsClass || type.IsAbstract || Instance.IsRegistered(type))
            {
                return;
            }

            var constructors = type.GetConstructors();
            if (constructors.Length < 2)
            {
                return;
            }

            var chosen = constructors
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => CanResolve(p.ParameterType)));
            if (chosen != null)
            {
                Instance.RegisterType(type, new Unity.Injection.InjectionConstructor(chosen.GetParameters().Select(p => (object)p.ParameterType).ToArray()));
            }
        }

        private bool CanResolve(Type type) =>
            Instance.IsRegistered(type)
            || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
            || (type.IsClass && !type.IsAbstract && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type));

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterType<TFrom, TTo>();
            return this;
        }

        public IContainerRegistry Register<T>()
        {
            Instance.RegisterType<T>();
            return this;
        }

        public IContainerRegistry Register<T>(Func<IContainerProvider, T> factoryMethod)
        {
            Instance.RegisterFactory<T>(_ => factoryMethod(this));
            return this;
        }

        public IContainerRegistry Register(Type from, Type to)
        {
            Instance.RegisterType(from, to);
            return this;
        }

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            Instance.RegisterType(from, to, name);
            return this;
        }

        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterType<TFrom, TTo>(new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterSingleton<T>()
        {
            Instance.RegisterType<T>(new ContainerControlledLifetimeManager());
            return this;
        }

        public IContainerRegistry RegisterInstance<T>(T instance)
        {
            Instance.RegisterInstance(instance);
            return this;
        }

        public IContainerRegistry RegisterInstance(Type type, object instance)
        {
            Instance.RegisterInstance(type, instance);
            return this;
        }
    }
}

namespace Prism.Ioc
{
    using System.Collections.Generic;

    /// <summary>Prism's registration helpers for navigation targets and dialogs.</summary>
    public static class IContainerRegistryExtensions
    {
        /// <summary>Registers a view for navigation under its name, and the view model it is given.</summary>
        public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string name = null)
        {
            name ??= typeof(TView).Name;
            containerRegistry.Register(typeof(object), typeof(TView), name);
            Prism.Mvvm.ViewModelLocationProvider.Register(name, typeof(TViewModel));
            return containerRegistry;
        }

        /// <summary>Registers a dialog's view and view model under a name.</summary>
        public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry containerRegistry, string name = null)
        {
            name ??= typeof(TView).Name;
            containerRegistry.Register(typeof(object), typeof(TView), name);
            Prism.Mvvm.ViewModelLocationProvider.Register(name, typeof(TViewModel));
            return containerRegistry;
        }
    }
}

namespace Prism.Mvvm
{
    using System.Collections.Concurrent;

    /// <summary>Which view model belongs to a view registered by name.</summary>
    public static class ViewModelLocationProvider
    {
        private static readonly ConcurrentDictionary<string, Type> ViewModels = new ConcurrentDictionary<string, Type>();

        public static void Register(string viewName, Type viewModelType) => ViewModels[viewName] = viewModelType;

        public static Type GetViewModelType(string viewName) => ViewModels.TryGetValue(viewName, out var type) ? type : null;
    }
}
