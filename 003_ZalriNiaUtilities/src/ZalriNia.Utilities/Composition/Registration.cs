/*
 * Registrations record a service's name and hand its creation settings to a ServiceFactory, which
 * does the building; the fluent Named, FromConcreteType, FromFactoryMethod, FromInstance, Scoped
 * and Tracked calls each change one setting and return the same registration for chaining. The
 * factory turns its FactoryData, a concrete type or an object[] function, into an activation
 * function when first needed, activates through the caller's resolution context, caches the result
 * unless the scope is None, and keeps disposable results for Cleanup.
 */
using System;
using System.Collections.Generic;

namespace ZalriNia.Utilities.Composition
{
    /// <summary>
    /// A service registered with a <see cref="Container"/>: by default the service type itself, created with its
    /// default constructor and cached by the container.
    /// </summary>
    internal class Registration : IRegistration, IConcreteTypeRegistration, IInternalRegistration
    {
        /// <summary>
        /// Created with the registration; Scope and Tracked read and write straight through to it.
        /// </summary>
        protected readonly ServiceFactory Factory;

        public Registration(Type serviceType)
        {
            ServiceType = serviceType;
            Factory = new ServiceFactory(serviceType);
        }

        /// <summary>
        /// Null means unnamed; the container matches names exactly.
        /// </summary>
        public string Name { get; set; }

        public Type ServiceType { get; private set; }

        public ReuseScope Scope
        {
            get { return Factory.Scope; }
            set { Factory.Scope = value; }
        }

        public bool Tracked
        {
            get { return Factory.DisposeOnCleanup; }
            set { Factory.DisposeOnCleanup = value; }
        }

        IServiceFactory IInternalRegistration.GetFactory()
        {
            return Factory;
        }

        IRegistration IRegistration.Named(string name)
        {
            Name = name;
            return this;
        }

        IRegistration IRegistration.FromConcreteType(Type concreteType)
        {
            // Replaces any earlier concrete type or factory method, so the last call wins; the
            // type is created through Activator.CreateInstance with the resolve arguments, so with
            // none it needs a public parameterless constructor.
            Factory.FactoryData = concreteType;
            return this;
        }

        IRegistration IRegistration.FromFactoryMethod(Func<object> method)
        {
            // The wrapper ignores the arguments passed at resolve time.
            Factory.FactoryData = (Func<object[], object>)(args => method());
            return this;
        }

        IConcreteTypeRegistration IConcreteTypeRegistration.Named(string name)
        {
            Name = name;
            return this;
        }

        IConcreteTypeRegistration IConcreteTypeRegistration.Scoped(ReuseScope scope)
        {
            Scope = scope;
            return this;
        }

        IConcreteTypeRegistration IConcreteTypeRegistration.Tracked(bool tracked)
        {
            Tracked = tracked;
            return this;
        }
    }

    internal sealed class Registration<TService> : Registration, IRegistration<TService>, IConcreteTypeRegistration<TService>, IInstantiatedServiceRegistration<TService>
    {
        public Registration()
            : base(typeof(TService))
        {
        }

        public IRegistration<TService> Named(string name)
        {
            Name = name;
            return this;
        }

        public IRegistration<TService> FromConcreteType<TConcrete>() where TConcrete : TService, new()
        {
            Factory.FactoryData = typeof(TConcrete);
            return this;
        }

        public IRegistration<TService> FromFactoryMethod(Func<TService> method)
        {
            Factory.FactoryData = (Func<object[], object>)(args => method());
            return this;
        }

        public IRegistration<TService> FromFactoryMethod<TParam>(Func<TParam, TService> method)
        {
            // Needs a first argument of type TParam, as ResolveWithParameters passes it; a plain
            // Resolve passes an empty array, so args[0] throws.
            Factory.FactoryData = (Func<object[], object>)(args => method((TParam)args[0]));
            return this;
        }

        public IRegistration<TService> Scoped(ReuseScope scope)
        {
            Scope = scope;
            return this;
        }

        /// <summary>
        /// Calling Tracked() with no argument turns disposal at cleanup on; it is already on by
        /// default.
        /// </summary>
        public IRegistration<TService> Tracked(bool tracked = true)
        {
            base.Tracked = tracked;
            return this;
        }

        public IInstantiatedServiceRegistration<TService> FromInstance(TService serviceInstance)
        {
            Factory.SetInstance(serviceInstance);
            return this;
        }

        IConcreteTypeRegistration<TService> IConcreteTypeRegistration<TService>.Named(string name)
        {
            Name = name;
            return this;
        }

        IConcreteTypeRegistration<TService> IConcreteTypeRegistration<TService>.Scoped(ReuseScope scope)
        {
            Scope = scope;
            return this;
        }

        IConcreteTypeRegistration<TService> IConcreteTypeRegistration<TService>.Tracked(bool tracked)
        {
            base.Tracked = tracked;
            return this;
        }

        IInstantiatedServiceRegistration<TService> IInstantiatedServiceRegistration<TService>.Named(string name)
        {
            Name = name;
            return this;
        }

        IInstantiatedServiceRegistration<TService> IInstantiatedServiceRegistration<TService>.Tracked(bool tracked)
        {
            base.Tracked = tracked;
            return this;
        }
    }

    /// <summary>
    /// Creates the instances of a registered service (from its concrete type or factory method) and keeps the
    /// one its reuse scope caches and the disposable ones it tracks.
    /// </summary>
    internal class ServiceFactory : IServiceFactory
    {
        private readonly Type _serviceType;
        private readonly List<IDisposable> _tracked = new List<IDisposable>();
        /// <summary>
        /// Either a Type to construct or a Func&lt;object[], object&gt; to call.
        /// </summary>
        private object _factoryData;
        /// <summary>
        /// Built from _factoryData on the first Get and reset whenever FactoryData changes.
        /// </summary>
        private Func<object[], object> _activate;
        /// <summary>
        /// Returned directly only while Scope is not None.
        /// </summary>
        private object _instance;

        public ServiceFactory(Type serviceType)
        {
            _serviceType = serviceType;
            // By default the service type is its own concrete type, cached until cleanup and
            // disposed then.
            FactoryData = serviceType;
            Scope = ReuseScope.Container;
            DisposeOnCleanup = true;
        }

        /// <summary>
        /// The concrete type to create or the factory method (<c>Func&lt;object[], object&gt;</c>) to call.
        /// </summary>
        public object FactoryData
        {
            get { return _factoryData; }
            set
            {
                _factoryData = value;
                _activate = null;
            }
        }

        public ReuseScope Scope { get; set; }

        public bool DisposeOnCleanup { get; set; }

        public void SetInstance(object instance)
        {
            // Resolving returns the given instance, either straight from the cache or, with Scope
            // None, through the context, which still fills its unset properties.
            FactoryData = (Func<object[], object>)(args => instance);
            _instance = instance;
            // Tracked like a built instance, so cleanup with DisposeOnCleanup disposes it as well.
            Track(instance);
        }

        public void Initialize()
        {
            var concreteType = _factoryData as Type;
            // A concrete type is created with the arguments passed to Get; anything else is taken
            // as the activation function itself.
            _activate = concreteType != null
                ? args => Activator.CreateInstance(concreteType, args)
                : (Func<object[], object>)_factoryData;
        }

        public object Get(IInternalContainer container, IResolutionContext resolutionContext, string serviceName, params object[] args)
        {
            // A cached instance skips the context, injection and Initialize, and ignores the
            // arguments.
            if (_instance != null && Scope != ReuseScope.None)
            {
                return _instance;
            }

            if (_activate == null)
            {
                Initialize();
            }

            // Example: the first Get with the default Container scope finds no instance, builds
            // the activation function, activates through the context and caches the result; every
            // later Get returns that cached instance.
            var instance = resolutionContext.ResolveService(_serviceType, serviceName, _activate, args ?? new object[0]);
            // Scope None caches nothing, so activation runs on each resolve call, though within
            // one call the context still hands back what it built.
            if (Scope != ReuseScope.None)
            {
                _instance = instance;
            }
            // Each new disposable is tracked once, even when Scope None builds many.
            Track(instance);
            return instance;
        }

        public void Cleanup()
        {
            if (DisposeOnCleanup)
            {
                foreach (var disposable in _tracked)
                {
                    disposable.Dispose();
                }
            }
            // Cleared even when nothing is disposed, so later cleanups do not revisit the same
            // objects.
            _tracked.Clear();
            _instance = null;
        }

        private void Track(object instance)
        {
            var disposable = instance as IDisposable;
            if (disposable != null && !_tracked.Contains(disposable))
            {
                _tracked.Add(disposable);
            }
        }
    }
}
