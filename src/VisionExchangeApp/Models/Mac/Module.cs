/*
 * Registers the Mac implementations of file system, websocket, screen and speaker encoding, RTP,
 * network, environment, platform, discovery and resource services with Autofac. Consumers that
 * resolve an interface get these concrete types.
 */
using System;
using AppKit;
using Foundation;
using VisionExchangeApp.Models.Services;
using VisionExchangeApp.Models.Services.Discover;
using VisionExchangeApp.Infrastructures.Codec;
using VisionExchangeApp.Infrastructures.FileSystem;
using VisionExchangeApp.Infrastructures.Websocket;
using VisionExchangeApp.Infrastructures.Rtp;
using VisionExchangeApp.Services;
using VisionExchangeApp.Services.Network;

using Autofac;
using VisionExchangeApp.Models.Infrastructures.Environment;
using VisionExchangeApp.Models.Services.Platform;
using VisionExchangeApp.Services.Platform;

namespace VisionExchangeApp.Models.Mac
{
	public class Module : Autofac.Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<VisionExchangeApp.Infrastructures.FileSystem.FileSystem>().As<IFileSystem>();
			builder.RegisterType<WebsocketClient>().As<IWebsocketClient>();
			builder.RegisterType<ScreenEncoder>().As<IScreenEncoder>();
			builder.RegisterType<SpeakerEncoder>().As<ISpeakerEncoder>();
			builder.RegisterType<RtpTransmitter>().As<IRtpTransmitter>();
			builder.RegisterType<NetworkService>().As<INetworkService>();
			builder.RegisterType<VisionExchangeApp.Infrastructures.Environment.Environment>().As<IEnvironment>();
			builder.RegisterType<PlatformService>().As<IPlatformService>();

			// Registrations without a lifetime give each resolve a new instance. Discovery is a
			// single instance, so every consumer sees the same DeviceList.
			builder.RegisterType<DiscoverService>().As<IDiscoverService>().SingleInstance();
			builder.RegisterType<ResourceService>().As<IResourceService>();
		}
	}
}
