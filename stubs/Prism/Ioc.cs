// Stand-in for Prism.Ioc (package not served here): the container abstractions the program and the
// other Prism stand-ins use. The container itself lives in the Prism.DryIoc.Wpf stand-in.
namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);

        /// <summary>Resolves the registration made under <paramref name="name"/> for <paramref name="type"/>.</summary>
        object Resolve(Type type, string name);
    }

    public interface IContainerRegistry
    {
        /// <summary>Registers <paramref name="to"/> as a transient for <paramref name="from"/> under <paramref name="name"/>.</summary>
        void Register(Type from, Type to, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    public static class IContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }

    /// <summary>The application's container, set by PrismApplication for the WPF stand-ins.</summary>
    internal static class ContainerLocator
    {
        public static IContainerExtension? Current { get; set; }
    }
}
