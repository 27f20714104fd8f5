using Microsoft.AspNetCore.Builder;
using Nordaren.Stubs;

namespace Nordaren.Tests;

// Each test gets the service stand-in on 127.0.0.1 and a fresh data folder, and both are put back after.
public abstract class ServiceStandIn : IAsyncLifetime
{
    protected WebApplication _service = null!;
    protected readonly string _folder = Directory.CreateTempSubdirectory("nordaren-").FullName;
    readonly (string Folder, string Service) _before = (AppSettings.Folder, Net.Service);

    public Task InitializeAsync()
    {
        AppSettings.Folder = _folder;
        _service = NordarenService.Start("http://127.0.0.1:0");
        Net.Service = _service.Urls.First();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _service.StopAsync();
        await _service.DisposeAsync();
        (AppSettings.Folder, Net.Service) = _before;
        Directory.Delete(_folder, true);
    }
}
