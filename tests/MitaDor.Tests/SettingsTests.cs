/*
 * Tests SettingsManager, which reads settings.txt beside the program unless an environment
 * variable names a URL to fetch the settings from. The variable's name is read out of
 * SettingsManager.cs itself, and SettingsServer serves an edited copy of the shipped settings.txt
 * on a free local port. The variable is process-wide, so Dispose, which xUnit calls after each
 * test, clears it before the next test loads settings.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace MitaDor.Tests;

public class SettingsTests : IDisposable
{
    /// <summary>The settings-URL variable, as SettingsManager.LoadFromNetworkAsync names it.</summary>
    private static readonly string UrlVariable = Regex.Match(
        File.ReadAllText(Path.Combine(RepositoryRoot(), "src", "SettingsManager.cs")),
        @"GetEnvironmentVariable\(""([^""]+)""\)").Groups[1].Value;

    private static readonly string ShippedSettings = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.txt"));

    public void Dispose() => Environment.SetEnvironmentVariable(UrlVariable, null);

    [Fact]
    public async Task ReadsSettingsBesideTheProgram()
    {
        var settings = new SettingsManager();
        await settings.LoadAsync();

        Assert.Equal("live", settings.Get("serverMount"));
        Assert.Equal("8000", settings.Get("serverPort"));
    }

    [Fact]
    public async Task ReadsTheUrlWhenSetAndFallsBackToTheFileWhenItFails()
    {
        var fromUrl = await LoadFromUrlAsync(ShippedSettings.Replace("serverMount=live", "serverMount=fromurl"));
        // The variable still names the URL, whose server is gone.
        var fallback = new SettingsManager();
        await fallback.LoadAsync();

        Assert.Equal("fromurl", fromUrl.Get("serverMount"));
        Assert.Equal("live", fallback.Get("serverMount"));
    }

    [Fact]
    public async Task MissingRequiredKeyThrowsNamingIt()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => LoadFromUrlAsync(ShippedSettings.Replace("serverPass=", "#serverPass=")));
        Assert.Contains("serverPass", error.Message);
    }

    [Fact]
    public async Task OutOfRangeNumbersBecomeTheMidpoint()
    {
        // 70000 is past the largest port, 65535, and 1.5 is past a volume of 1, so each must come
        // back as the value asserted below.
        var settings = await LoadFromUrlAsync(ShippedSettings
            .Replace("serverPort=8000", "serverPort=70000").Replace("masterVolume=0.85", "masterVolume=1.5"));

        Assert.Equal("32768", settings.Get("serverPort"));
        Assert.Equal("0.5", settings.Get("masterVolume"));
    }

    [Fact]
    public async Task VolumeKeepsItsDecimalPointUnderACommaCulture()
    {
        // de-DE writes decimals with a comma, so a value parsed or printed with the current
        // culture would not read back as "0.85" or "0.5".
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var valid = new SettingsManager();
            await valid.LoadAsync();
            var outOfRange = await LoadFromUrlAsync(ShippedSettings.Replace("masterVolume=0.85", "masterVolume=1.5"));

            Assert.Equal("0.85", valid.Get("masterVolume"));
            Assert.Equal("0.5", outOfRange.Get("masterVolume"));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>Loads settings with the settings-URL variable naming a local server of this text.</summary>
    private static async Task<SettingsManager> LoadFromUrlAsync(string content)
    {
        using var server = new SettingsServer(content);
        Environment.SetEnvironmentVariable(UrlVariable, server.Url);
        var settings = new SettingsManager();
        await settings.LoadAsync();
        return settings;
    }

    private static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // This walks up from the test binary to the folder that holds MitaDor.csproj.
        while (!File.Exists(Path.Combine(folder.FullName, "MitaDor.csproj")))
            folder = folder.Parent!;
        return folder.FullName;
    }

    /// <summary>Serves the given settings text over HTTP on this machine.</summary>
    private sealed class SettingsServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public SettingsServer(string content)
        {
            // Binding port 0 lets the system pick a free port, which is released at once so that
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/settings.txt";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                // Every request gets the same text. Closing the listener makes the pending
                // GetContextAsync fail, which ends the loop inside the discarded task.
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(content));
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => listener.Close();
    }
}
