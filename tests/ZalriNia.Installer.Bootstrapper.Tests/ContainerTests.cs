/*
 * Checks the composition container: reuse scopes, property injection across a cycle, named and
 * parameterised registrations, lookups of unregistered services, and disposal of tracked services.
 * Each test registers inside Setup, then resolves and compares instances.
 */
using System;
using ZalriNia.Utilities.Composition;
using Xunit;

namespace ZalriNia.Installer.Bootstrapper.Tests
{
    public class ContainerTests
    {
        public interface IPing { }
        public interface IPong { }
        public interface IUnregistered { }
        /// <summary>
        /// Ping and Pong point at each other through properties, forming the injection cycle the
        /// first test resolves.
        /// </summary>
        public class Ping : IPing { public IPong Pong { get; set; } }
        public class Pong : IPong, IDisposable
        {
            public IPing Ping { get; set; }
            public bool Disposed;
            public void Dispose() { Disposed = true; }
        }
        /// <summary>
        /// Client has a property of each kind the injector meets: the container itself, a
        /// registered service, an unregistered one and a plain string.
        /// </summary>
        public class Client
        {
            public IContainer Container { get; set; }
            public IPing Ping { get; set; }
            public IUnregistered Unregistered { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void ReuseScopesAndCyclesOfInjectedProperties()
        {
            var container = new Container();
            container.Setup(c =>
            {
                c.Register<IPing>().FromConcreteType<Ping>().Scoped(ReuseScope.None);
                c.Register<IPong>().FromConcreteType<Pong>().Scoped(ReuseScope.UnitOfWork);
            });

            // Resolving IPing injects a Pong, whose Ping property gets the same Ping back, so the
            // cycle is closed without a second Ping.
            var ping = (Ping)container.Resolve<IPing>();
            var pong = (Pong)ping.Pong;

            // ReuseScope.None gives a new Ping on each resolve, while UnitOfWork keeps handing out
            // the one Pong.
            Assert.NotSame(ping, container.Resolve<IPing>());
            Assert.Same(pong, container.Resolve<IPong>());
            Assert.Same(ping, pong.Ping);
        }

        [Fact]
        public void OnlyUnsetPropertiesOfRegisteredTypesAreInjected()
        {
            var preset = new Ping();
            var container = new Container();
            container.Setup(c =>
            {
                c.Register<IPing>().FromFactoryMethod(() => new Ping());
                c.Register<Client>().FromFactoryMethod(() => new Client { Ping = preset });
            });

            var client = container.Resolve<Client>();

            Assert.Same(container, client.Container);
            // The Ping set by the factory is kept; the container only fills its own property, and
            // unregistered or string properties stay null.
            Assert.Same(preset, client.Ping);
            Assert.Null(client.Unregistered);
            Assert.Null(client.Name);
        }

        [Fact]
        public void NamesParametersAndUnregisteredServices()
        {
            var container = new Container();
            container.Setup(c =>
            {
                c.Register<IPing>().FromConcreteType<Ping>();
                c.Register<IPing>().Named("other").FromFactoryMethod(() => new Ping());
                // The factory takes a string; ResolveWithParameters supplies it, so "x" becomes
                // the Client's Name.
                c.Register<Client>().FromFactoryMethod<string>(name => new Client { Name = name }).Scoped(ReuseScope.None);
            });

            Assert.NotSame(container.Resolve<IPing>(), container.ResolveNamed<IPing>("other"));
            // An unknown name and an unregistered type both resolve to null, and TryResolve
            // returns false.
            Assert.Null(container.ResolveNamed<IPing>("none"));
            Assert.Equal("x", container.ResolveWithParameters<Client, string>("x").Name);
            IUnregistered unregistered;
            Assert.False(container.TryResolve(out unregistered));
            Assert.Null(container.Resolve(typeof(IUnregistered)));
        }

        [Fact]
        public void DisposeDisposesTheTrackedServices()
        {
            var untracked = new Pong();
            var container = new Container();
            container.Setup(c =>
            {
                c.Register<IPong>().FromConcreteType<Pong>();
                // An instance registered with Tracked(false) is left alone on Dispose; the
                // concrete-type Pong is disposed.
                c.Register<Pong>().FromInstance(untracked).Tracked(false);
            });
            var tracked = (Pong)container.Resolve<IPong>();

            container.Dispose();

            Assert.True(tracked.Disposed);
            Assert.False(untracked.Disposed);
        }
    }
}
