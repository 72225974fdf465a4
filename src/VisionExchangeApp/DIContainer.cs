/*
 * Builds the application's Autofac container on first use and resolves services from it. The
 * platform module is registered first. The mirroring, setting, configuration and device-API
 * services follow as single shared instances, then a Serilog logger that writes to the console.
 */
using System;
using Autofac;
using Serilog;
using VisionExchangeApp.Models.Services.Mirroring;
using VisionExchangeApp.Services.Configuration;
using VisionExchangeApp.Services.VisionExchangeAPI;

namespace VisionExchangeApp
{
    public static class DIContainer
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs Build only once, even when two threads resolve at
        /// the same time.
        /// </summary>
        private static readonly Lazy<IContainer> _container = new Lazy<IContainer>(Build);

        private static IContainer Build()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<Models.Mac.Module>();
            builder.RegisterType<VisionExchangeService>().As<IVisionExchangeService>().SingleInstance();
            builder.RegisterType<ScreenMirroringService>().As<IScreenMirroringService>().SingleInstance();
            builder.RegisterType<SettingService>().As<ISettingService>().SingleInstance();
            builder.RegisterType<ConfigurationService>().As<IConfigurationService>().SingleInstance();
            builder.RegisterInstance<ILogger>(new LoggerConfiguration().WriteTo.Console().CreateLogger());
            return builder.Build();
        }

        public static object Resolve(Type type) => _container.Value.Resolve(type);

        public static T Resolve<T>() => _container.Value.Resolve<T>();
    }
}
