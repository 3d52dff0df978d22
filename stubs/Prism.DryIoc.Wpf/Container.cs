// Stand-in for the DryIoc container behind Prism.DryIoc (package not served here): registrations of
// instances, singletons and (named) transients, and resolution by constructor injection. A concrete
// class that was never registered is constructed too.
using System.Reflection;
using Prism.Ioc;

namespace Prism.DryIoc
{
    internal sealed class Container : IContainerExtension
    {
        private readonly Dictionary<(Type Type, string Name), Registration> _registrations = new();
        private readonly object _sync = new();

        public void Register(Type from, Type to, string name)
        {
            Add(from, name, new Registration(to, singleton: false));
        }

        public void RegisterSingleton(Type from, Type to)
        {
            Add(from, string.Empty, new Registration(to, singleton: true));
        }

        public void RegisterInstance(Type type, object instance)
        {
            Add(type, string.Empty, new Registration(instance.GetType(), singleton: true) { Instance = instance });
        }

        public object Resolve(Type type) => Resolve(type, string.Empty);

        public object Resolve(Type type, string name)
        {
            Registration? registration;
            lock (_sync)
            {
                _registrations.TryGetValue((type, name ?? string.Empty), out registration);
            }

            if (registration is null)
            {
                if (!string.IsNullOrEmpty(name))
                    throw new InvalidOperationException($"Nothing is registered as {type.Name} under the name '{name}'.");
                if (!IsConstructible(type))
                    throw new InvalidOperationException($"Nothing is registered for {type.FullName} and it cannot be constructed.");
                return Construct(type);
            }

            if (!registration.Singleton)
                return Construct(registration.ImplementationType);

            lock (registration)
            {
                return registration.Instance ??= Construct(registration.ImplementationType);
            }
        }

        private void Add(Type from, string name, Registration registration)
        {
            lock (_sync)
            {
                _registrations[(from, name)] = registration;
            }
        }

        private bool IsRegistered(Type type)
        {
            lock (_sync)
            {
                return _registrations.ContainsKey((type, string.Empty));
            }
        }

        private bool CanResolve(ParameterInfo parameter)
        {
            return IsRegistered(parameter.ParameterType) || parameter.HasDefaultValue || IsConstructible(parameter.ParameterType);
        }

        /// <summary>
        /// Interfaces such as IEnumerable&lt;T&gt; and delegates such as Func&lt;T&gt; count as not
        /// constructible here, so a parameter of that type resolves only when registered; DryIoc
        /// can supply all registrations as IEnumerable&lt;T&gt; and a factory as Func&lt;T&gt;
        /// without a registration.
        /// </summary>
        private static bool IsConstructible(Type type)
        {
            return type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && type != typeof(string)
                && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructors().Length > 0;
        }

        /// <summary>Calls the public constructor with the most parameters that can all be resolved.</summary>
        private object Construct(Type type)
        {
            ConstructorInfo constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(CanResolve))
                ?? throw new InvalidOperationException($"No public constructor of {type.FullName} has parameters that can be resolved.");

            object?[] arguments = constructor.GetParameters()
                .Select(p => IsRegistered(p.ParameterType) || !p.HasDefaultValue ? Resolve(p.ParameterType) : p.DefaultValue)
                .ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private sealed class Registration
        {
            public Registration(Type implementationType, bool singleton)
            {
                ImplementationType = implementationType;
                Singleton = singleton;
            }

            public Type ImplementationType { get; }

            public bool Singleton { get; }

            public object? Instance { get; set; }
        }
    }
}
