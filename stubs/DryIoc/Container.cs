// Stand-in for the DryIoc container library: a small container with constructor injection, singletons,
// several registrations of one service resolved as IEnumerable<T>, open generics and factory methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DryIoc
{
    public class Container
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Type, List<Registration>> _registrations = new Dictionary<Type, List<Registration>>();

        public void Register<TService, TImplementation>(Reuse reuse = null)
            where TImplementation : TService
            => Add(typeof(TService), new Registration(typeof(TImplementation), reuse, null));

        /// <summary>
        /// The setup argument is ignored in this stub, unlike DryIoc, which applies it.
        /// </summary>
        public void Register<TService>(Reuse reuse, Setup setup = null)
            => Add(typeof(TService), new Registration(typeof(TService), reuse, null));

        public void Register(Type serviceType, Made made = null)
            => Add(serviceType, new Registration(serviceType, Reuse.Transient, made));

        public void RegisterInstance<TService>(TService instance)
            => Add(typeof(TService), new Registration(instance));

        public TService Resolve<TService>() => (TService)Resolve(typeof(TService));

        private void Add(Type serviceType, Registration registration)
        {
            lock (_lock)
            {
                if (!_registrations.TryGetValue(serviceType, out var list))
                {
                    _registrations[serviceType] = list = new List<Registration>();
                }

                list.Add(registration);
            }
        }

        private object Resolve(Type serviceType)
        {
            lock (_lock)
            {
                if (_registrations.TryGetValue(serviceType, out var registrations))
                {
                    // Several registrations of one service resolve to the last one here; DryIoc by
                    // default throws when it finds more than one default registration.
                    return GetInstance(registrations.Last(), serviceType);
                }

                if (serviceType.IsGenericType)
                {
                    var openType = serviceType.GetGenericTypeDefinition();
                    if (openType == typeof(IEnumerable<>))
                    {
                        var itemType = serviceType.GetGenericArguments()[0];
                        var items = _registrations.TryGetValue(itemType, out var itemRegistrations)
                            ? itemRegistrations.Select(x => GetInstance(x, itemType)).ToArray()
                            : new object[0];
                        var array = Array.CreateInstance(itemType, items.Length);
                        Array.Copy(items, array, items.Length);
                        return array;
                    }

                    if (_registrations.TryGetValue(openType, out var openRegistrations))
                    {
                        return GetInstance(openRegistrations.Last(), serviceType);
                    }
                }

                throw new InvalidOperationException($"Unable to resolve '{serviceType.FullName}': it is not registered.");
            }
        }

        private object GetInstance(Registration registration, Type serviceType)
        {
            if (registration.HasInstance)
            {
                return registration.Instance;
            }

            var instance = Create(registration, serviceType);
            if (registration.Reuse == Reuse.Singleton)
            {
                registration.Instance = instance;
                registration.HasInstance = true;
            }

            return instance;
        }

        private object Create(Registration registration, Type serviceType)
        {
            if (registration.Made != null)
            {
                var factoryMethod = registration.Made.FactoryMethod;
                if (factoryMethod.IsGenericMethodDefinition)
                {
                    factoryMethod = factoryMethod.MakeGenericMethod(serviceType.GetGenericArguments());
                }

                return Invoke(() => factoryMethod.Invoke(null, ResolveParameters(factoryMethod.GetParameters())));
            }

            var implementationType = registration.ImplementationType;
            // Picks the public constructor with the most parameters; DryIoc by default throws when
            // a type has more than one public constructor.
            var constructor = implementationType.GetConstructors()
                .OrderByDescending(x => x.GetParameters().Length)
                .FirstOrDefault()
                ?? throw new InvalidOperationException($"Unable to resolve '{implementationType.FullName}': it has no public constructor.");

            return Invoke(() => constructor.Invoke(ResolveParameters(constructor.GetParameters())));
        }

        private object[] ResolveParameters(ParameterInfo[] parameters)
            => parameters.Select(x => Resolve(x.ParameterType)).ToArray();

        private static object Invoke(Func<object> create)
        {
            try
            {
                return create();
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }

        private class Registration
        {
            public readonly Type ImplementationType;
            public readonly Reuse Reuse;
            public readonly Made Made;
            public object Instance;
            public bool HasInstance;

            public Registration(Type implementationType, Reuse reuse, Made made)
            {
                ImplementationType = implementationType;
                Reuse = reuse ?? Reuse.Transient;
                Made = made;
            }

            public Registration(object instance)
            {
                Reuse = Reuse.Singleton;
                Instance = instance;
                HasInstance = true;
            }
        }
    }
}
