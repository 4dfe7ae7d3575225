/*
 * Registers the IPC pieces as single instances, so the broadcaster and the startup service share
 * one IpcServer and its socket registry.
 */
using Autofac;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Ipc.Server;

public class IpcServerModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<IpcServer>().SingleInstance();
		builder.RegisterType<IpcBroadcaster>().SingleInstance();
		builder.RegisterType<MediatorIpcRequestHandler>().As<IIpcRequestHandler>().SingleInstance();
		builder.RegisterType<IpcServerStartupService>().As<IStartupService>().SingleInstance();
	}
}
