/*
 * Resolves services from a list of registrations kept in registration order, under one lock for
 * setup, resolution and disposal. Each resolve call opens a ResolutionContext, finds the latest
 * matching registration and asks its factory for an instance. The factory activates through the
 * context, which records the instance, injects its properties through PropertyDependencyResolver
 * and calls Initialize on IInitializable instances. Dependencies go back through the same context,
 * so a service met twice in one call yields the first instance. Dispose has each factory clean up
 * and then forgets every registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// A service container. Services are registered by interface, concrete type, factory method or instance,
    /// optionally under a name, and their instances are cached as their <see cref="ReuseScope"/> says.
    /// Every instance the container creates has its unset public settable properties injected with the registered
    /// services of their types (the container itself for <see cref="IContainer"/>); cycles resolve to the
    /// instance being built.
    /// </summary>
    public class Container : IContainer, IInternalContainer, IDependencyResolverFactory
    {
        /// <summary>
        /// One lock covers setup, resolution and disposal; Monitor locks are reentrant, so a
        /// factory method calling back into the container on the same thread does not deadlock,
        /// though it starts a new ResolutionContext.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Kept in registration order; registering a type again adds an entry that wins over the
        /// earlier one, which stays in the list.
        /// </summary>
        private readonly List<IInternalRegistration> _registrations = new List<IInternalRegistration>();

        public void Setup(Action<IContainerConfiguration> configurationAction)
        {
            lock (_sync)
            {
                configurationAction(new Configuration(this));
            }
        }

        public object Resolve(Type serviceType)
        {
            // Returns null, not an exception, when nothing is registered for the type.
            return ResolveNamed(serviceType, null);
        }

        public bool TryResolve(Type serviceType, out object serviceInstance)
        {
            lock (_sync)
            {
                return TryResolve(new ResolutionContext(this), serviceType, null, out serviceInstance);
            }
        }

        public TService Resolve<TService>()
        {
            return (TService)Resolve(typeof(TService));
        }

        public bool TryResolve<TService>(out TService serviceInstance)
        {
            object instance;
            bool resolved = TryResolve(typeof(TService), out instance);
            // An unresolved service comes back as default(TService).
            serviceInstance = resolved ? (TService)instance : default(TService);
            return resolved;
        }

        public TService ResolveWithParameters<TService, TParam>(TParam param)
        {
            // The arguments reach the registration's activation function, a concrete type's
            // constructor or a parameterised factory method; once a cached instance exists it is
            // returned and the arguments are not used.
            return ResolveWith<TService>(param);
        }

        public TService ResolveWithParameters<TService, TP1, TP2>(TP1 param1, TP2 param2)
        {
            return ResolveWith<TService>(param1, param2);
        }

        public TService ResolveWithParameters<TService, TP1, TP2, TP3>(TP1 p1, TP2 p2, TP3 p3)
        {
            return ResolveWith<TService>(p1, p2, p3);
        }

        public TService ResolveWithParameters<TService, TP1, TP2, TP3, TP4>(TP1 p1, TP2 p2, TP3 p3, TP4 p4)
        {
            return ResolveWith<TService>(p1, p2, p3, p4);
        }

        public TService ResolveNamed<TService>(string name)
        {
            return (TService)ResolveNamed(typeof(TService), name);
        }

        public object ResolveNamed(Type serviceType, string name)
        {
            lock (_sync)
            {
                object instance;
                return TryResolve(new ResolutionContext(this), serviceType, name, out instance) ? instance : null;
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                foreach (var registration in _registrations)
                {
                    // Disposes tracked disposable instances where the registration asks for it,
                    // including instances given through FromInstance, since those are tracked too.
                    registration.GetFactory().Cleanup();
                }
                // After this the container resolves nothing but itself as IContainer until it is
                // set up again.
                _registrations.Clear();
            }
        }

        private TService ResolveWith<TService>(params object[] args)
        {
            lock (_sync)
            {
                // Only the unnamed registration is used.
                var registration = Find(typeof(TService), null);
                if (registration == null)
                {
                    return default(TService);
                }
                return (TService)registration.GetFactory().Get(this, new ResolutionContext(this), null, args);
            }
        }

        // The latest registration of the service type under the name
        private IInternalRegistration Find(Type serviceType, string name)
        {
            return _registrations.LastOrDefault(r => r.ServiceType == serviceType && r.Name == name);
        }

        internal bool IsRegistered(Type serviceType)
        {
            // Decides which properties get injected: only unnamed registrations count, and
            // IContainer always does.
            return serviceType == typeof(IContainer) || _registrations.Any(r => r.ServiceType == serviceType && r.Name == null);
        }

        private bool TryResolve(IResolutionContext resolutionContext, Type serviceType, string name, out object serviceInstance)
        {
            var registration = Find(serviceType, name);
            if (registration == null)
            {
                // the container serves itself unless something else is registered for it
                serviceInstance = serviceType == typeof(IContainer) && name == null ? this : null;
                return serviceInstance != null;
            }

            // Named lookups pass the name on, so a named service is kept in the context apart from
            // the unnamed one.
            serviceInstance = registration.GetFactory().Get(this, resolutionContext, name);
            return true;
        }

        #region IInternalContainer

        object IInternalContainer.Resolve(IResolutionContext resolutionContext, Type serviceType)
        {
            // Used while injecting: the caller's context carries on, so instances built earlier in
            // the same call are reused.
            object instance;
            return TryResolve(resolutionContext, serviceType, null, out instance) ? instance : null;
        }

        bool IInternalContainer.TryResolve(IResolutionContext resolutionContext, Type serviceType, out object serviceInstance)
        {
            return TryResolve(resolutionContext, serviceType, null, out serviceInstance);
        }

        TService IInternalContainer.Resolve<TService>(IResolutionContext resolutionContext)
        {
            return (TService)((IInternalContainer)this).Resolve(resolutionContext, typeof(TService));
        }

        IDependencyResolverFactory IInternalContainer.GetDependencyResolverFactory()
        {
            return this;
        }

        IDependencyResolver IDependencyResolverFactory.GetDependencyResolverFor<TService>(object instance, string name)
        {
            // A new resolver for each instance; it injects by property type and resolves with no
            // name.
            return new PropertyDependencyResolver { Container = this, Name = name };
        }

        #endregion

        private class Configuration : IContainerConfiguration
        {
            private readonly Container _container;

            public Configuration(Container container)
            {
                _container = container;
            }

            public IRegistration<TService> Register<TService>()
            {
                // Register and RegisterConcreteService build the same Registration; only the
                // interface handed back differs.
                return Add(new Registration<TService>());
            }

            public IRegistration Register(Type serviceType)
            {
                return Add(new Registration(serviceType));
            }

            public IConcreteTypeRegistration<TService> RegisterConcreteService<TService>()
            {
                return Add(new Registration<TService>());
            }

            public IConcreteTypeRegistration RegisterConcreteService(Type serviceType)
            {
                return Add(new Registration(serviceType));
            }

            private T Add<T>(T registration) where T : IInternalRegistration
            {
                // Added without checking for an earlier entry of the same type and name.
                _container._registrations.Add(registration);
                return registration;
            }
        }

        /// <summary>
        /// The services built during one call to the container: a service met again while its dependencies are
        /// being injected is the instance already built.
        /// </summary>
        private class ResolutionContext : IResolutionContext
        {
            private readonly Container _container;
            private readonly Dictionary<Tuple<Type, string>, object> _built = new Dictionary<Tuple<Type, string>, object>();

            public ResolutionContext(Container container)
            {
                _container = container;
            }

            public object ResolveService(Type serviceType, string name, Func<object[], object> activationFunction, params object[] args)
            {
                var key = Tuple.Create(serviceType, name);
                object instance;
                // Already built in this call: returned without activating or injecting again.
                if (_built.TryGetValue(key, out instance))
                {
                    return instance;
                }

                instance = activationFunction(args);
                // Recorded before injection, so a property that leads back to this service gets
                // this instance instead of recursing; a null result is recorded too.
                _built[key] = instance;
                if (instance == null)
                {
                    return null;
                }

                IInternalContainer container = _container;
                container.GetDependencyResolverFactory()
                    .GetDependencyResolverFor<object>(instance, name)
                    .ResolveDependenciesFor(this, instance);

                var initializable = instance as IInitializable;
                if (initializable != null)
                {
                    // Runs after property injection, so Initialize can use the injected services.
                    initializable.Initialize();
                }

                return instance;
            }

            public TService ResolveService<TService>(string name, Func<object[], object> activationFunction, params object[] args)
            {
                return (TService)ResolveService(typeof(TService), name, activationFunction, args);
            }

            public object ResolveService(Type serviceType, string name)
            {
                object instance;
                return _container.TryResolve(this, serviceType, name, out instance) ? instance : null;
            }

            public TService ResolveService<TService>(string name)
            {
                return (TService)ResolveService(typeof(TService), name);
            }
        }

        /// <summary>
        /// Injects the registered services into the public settable properties an instance leaves unset.
        /// </summary>
        private class PropertyDependencyResolver : IDependencyResolver
        {
            public string Name { get; set; }

            public IInternalContainer Container { get; set; }

            public void ResolveDependenciesFor(IResolutionContext resolutionContext, object instance)
            {
                var container = (Container)Container;
                // Public, readable, settable, non-indexed properties whose type has an unnamed
                // registration or is IContainer.
                var properties = instance.GetType().GetProperties()
                    .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
                    .Where(p => container.IsRegistered(p.PropertyType));

                foreach (var property in properties)
                {
                    // Only unset properties are filled; a value that a constructor or factory
                    // method set is kept.
                    if (property.GetValue(instance, null) == null)
                    {
                        // Resolved through the same context, so cycles close: if A has a B
                        // property and B an A property, resolving A records A, builds B, and B
                        // gets that same A.
                        property.SetValue(instance, resolutionContext.ResolveService(property.PropertyType, null), null);
                    }
                }
            }
        }
    }
}
