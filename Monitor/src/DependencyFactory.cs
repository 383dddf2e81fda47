/*
 * A single static Unity container holds the app-wide instances. Each setup method creates one
 * object and registers it as an instance, so every later resolve of that type returns that same
 * object.
 */
using AutoMapper;
using Monitor.Configuration;
using Monitor.Providers;
using Monitor.Services;
using Unity;

namespace Monitor
{
    public static class DependencyFactory
    {
        static DependencyFactory()
        {
            Container = new UnityContainer();
        }

        public static IUnityContainer Container { get; }


        public static void SetupConfiguration()
        {
            var configurationProvider = new ConfigurationProvider();
            var serviceConfiguration = configurationProvider.Create();

            Container.RegisterInstance<IServiceConfiguration>(serviceConfiguration);
        }

        public static void SetupCardModelMapper()
        {
            var mapper = new MapperProvider().CreateMapper();

            Container.RegisterInstance(mapper);
        }

        public static void SetupService()
        {
            // ServiceProvider is resolved through the container, so it can be built from instances
            // registered by the earlier setup calls; whatever its Create returns is then
            // registered under its static type.
            var connection = Container.Resolve<ServiceProvider>().Create();
            Container.RegisterInstance(connection);
        }
    }
}
