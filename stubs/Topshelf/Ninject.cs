// Stand-in for Ninject (not served): modules whose bindings (To, ToMethod, InSingletonScope) are handed
// on to Microsoft.Extensions.DependencyInjection.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Ninject.Activation;

namespace Ninject.Activation
{
    /// <summary>What a ToMethod factory is given.</summary>
    public interface IContext
    {
    }
}

namespace Ninject.Syntax
{
    public sealed class BindingSyntax<T>
    {
        internal Func<IServiceProvider, object> Factory;
        internal Type Implementation;
        internal ServiceLifetime Lifetime = ServiceLifetime.Transient;

        public BindingSyntax<T> To<TImplementation>() where TImplementation : T
        {
            Implementation = typeof(TImplementation);
            return this;
        }

        public BindingSyntax<T> ToMethod(Func<IContext, T> method)
        {
            Factory = provider => method(new Context());
            return this;
        }

        public void InSingletonScope() => Lifetime = ServiceLifetime.Singleton;

        internal ServiceDescriptor ToDescriptor() => Factory != null
            ? new ServiceDescriptor(typeof(T), Factory, Lifetime)
            : new ServiceDescriptor(typeof(T), Implementation, Lifetime);

        private sealed class Context : IContext
        {
        }
    }
}

namespace Ninject.Modules
{
    using Ninject.Syntax;

    public abstract class NinjectModule
    {
        private readonly List<Func<ServiceDescriptor>> _bindings = new List<Func<ServiceDescriptor>>();

        public abstract void Load();

        protected BindingSyntax<T> Bind<T>()
        {
            var binding = new BindingSyntax<T>();
            _bindings.Add(binding.ToDescriptor);
            return binding;
        }

        /// <summary>Loads the module and builds the provider that resolves its bindings.</summary>
        public IServiceProvider Build()
        {
            _bindings.Clear();
            Load();
            IServiceCollection services = new ServiceCollection();
            foreach (var binding in _bindings)
            {
                services.Add(binding());
            }

            return services.BuildServiceProvider();
        }
    }
}
