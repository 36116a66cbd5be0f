using System.Text.Json;
using System.Text.Json.Serialization;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.Infrastructure.Settings;

/// <summary>
/// Paramètres persistés dans %LOCALAPPDATA%\Selvinor-crm\settings.json. Écriture atomique (fichier temporaire puis déplacement) pour
/// ne jamais laisser de JSON tronqué.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public JsonSettingsStore(string? dataDirectory = null)
    {
        DataDirectory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvinor-crm");
        // The directory is created here, so File.Create in SaveAsync never fails on a missing
        // folder.
        Directory.CreateDirectory(DataDirectory);
        _path = Path.Combine(DataDirectory, "settings.json");
    }

    public string DataDirectory { get; }

    public AppSettings Current { get; private set; } = new();

    public async Task LoadAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            if (!File.Exists(_path))
            {
                Current = new AppSettings();
                return;
            }

            await using var stream = File.OpenRead(_path);
            var loaded = await JsonSerializer.DeserializeAsync<AppSettings>(stream, Json, ct);
            // A file containing only "null" deserialises to null and falls back to defaults.
            Current = loaded ?? new AppSettings();
        }
        catch (JsonException)
        {
            // Fichier corrompu : on met de côté et on repart d'une configuration saine plutôt que de bloquer l'agent.
            var backup = _path + ".corrompu-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The corrupt file is renamed with a local timestamp, to the second. A second corrupt
            // load within the same second overwrites the earlier copy.
            File.Move(_path, backup, overwrite: true);
            Current = new AppSettings();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var tmp = _path + ".tmp";
            // The block closes the temp stream before the move, so all bytes are flushed and the
            // file is no longer held open.
            await using (var stream = File.Create(tmp))
                await JsonSerializer.SerializeAsync(stream, Current, Json, ct);

            // A single overwrite-move replaces settings.json. Readers see either the old file or
            // the new one, never a partial write.
            File.Move(tmp, _path, overwrite: true);
        }
        finally
        {
            _lock.Release();
        }
    }
}
