/*
 * Builds the MAUI app with App as its root and installs a Windows platform bridge.
 */
using Microsoft.Extensions.Logging;
using Tempo.Services;

namespace Tempo;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder.UseMauiApp<App>();

		// The bridge goes in a static property rather than the builder's services.
		PlatformBridge.Current = new Tempo.WinUI.WindowsPlatformBridge();

		return builder.Build();
	}
}
