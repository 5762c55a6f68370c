/*
 * Runs every test on a headless Avalonia App, and in sequence, because the tests share
 * Settings.json, Devices.json and environment variables.
 */
using Avalonia;
using Avalonia.Headless;
using BrasaVia;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(BrasaVia.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
