using System.Text.Json;

namespace QualeVo.Core;

/// <summary>
/// Конфигурация распознавателя. Хранится в %APPDATA%\QualeVo\stt.json.
/// Отсутствует - создаётся с параметрами по умолчанию.
/// </summary>
public sealed class SttConfig
{
    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QualeVo");

    public static string DefaultPath => Path.Combine(DefaultDir, "stt.json");

    /// <summary>sha256 GGUF-модели по умолчанию.</summary>
    public const string ModelSha = "78d63b47723b7f8d78c6113a6ef983b5a86e2a86f6c273e1f5cb6967b1c4467a";

    /// <summary>порт сервиса.</summary>
    public int Port { get; set; } = 6001;

    /// <summary>STT-поток включён. По умолчанию включён.</summary>
    public bool SttEnabled { get; set; } = true;

    /// <summary>адрес bind; по умолчанию loopback.</summary>
    public string BindAddress { get; set; } = "127.0.0.1";

    /// <summary>GGUF модели: относительный путь разрешается от базового каталога приложения.</summary>
    public string ModelPath { get; set; } = @"models\gigaam-v3-e2e-rnnt-Q8_0.gguf";

    /// <summary>
    /// An empty or whitespace value turns off hash verification when the model loads.
    /// </summary>
    public string ModelSha256 { get; set; } = ModelSha;

    public string TlsCert { get; set; } = "";
    public string TlsKey { get; set; } = "";
    public int MaxStreams { get; set; } = 0;

    /// <summary>ASR-экземпляры модели. По умолчанию два; при загрузке ограничиваются диапазоном 1..32.</summary>
    public int ModelInstances { get; set; } = 2;

    /// <summary>период частичного прогона декодера внутри фразы, с.</summary>
    public double PartialIntervalSec { get; set; } = 4;

    /// <summary>число тихих чанков, после которых фраза закрывается.</summary>
    public int SilenceChunksToEnd { get; set; } = 3;

    /// <summary>начало фразы отмотывается назад из кольца, с.</summary>
    public double PrerollSec { get; set; } = 0.4;

    /// <summary>предел длины фразы, с.</summary>
    public double MaxUtteranceSec { get; set; } = 25;

    /// <summary>порог энергии VAD.</summary>
    public float VadThreshold { get; set; } = 0.3f;

    /// <summary>повтор декода отрезка - откат вырожденного прогона.</summary>
    public bool DecodeRetry { get; set; } = true;

    public double RetryTextMinSec { get; set; } = 4;
    public double RetryTextRate { get; set; } = 8;

    /// <summary>каталог журнала; пусто - %APPDATA%\QualeVo\logs.</summary>
    public string LogDir { get; set; } = "";
    /// <summary>
    /// A whitespace-only LogDir counts as unset.
    /// </summary>
    public string EffectiveLogDir => string.IsNullOrWhiteSpace(LogDir) ? Path.Combine(DefaultDir, "logs") : LogDir;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>Загрузка или создание файла. Неизвестные поля игнорируются.</summary>
    public static SttConfig Load(string? path, out string resolvedPath)
    {
        // Explicit paths are made absolute, so resolvedPath always reports the file that was
        // actually used.
        resolvedPath = string.IsNullOrWhiteSpace(path) ? DefaultPath : Path.GetFullPath(path);
        if (!File.Exists(resolvedPath))
        {
            // A missing file is created with the defaults written out, so the user has a complete
            // file to edit.
            var fresh = new SttConfig();
            Directory.CreateDirectory(Path.GetDirectoryName(resolvedPath)!);
            File.WriteAllText(resolvedPath, JsonSerializer.Serialize(fresh, JsonOpts));
            return fresh;
        }
        // A literal JSON null yields defaults instead of a null config. Malformed JSON throws.
        // Properties missing from the file keep their initializer defaults.
        return JsonSerializer.Deserialize<SttConfig>(File.ReadAllText(resolvedPath)) ?? new SttConfig();
    }

    /// <summary>Сохранение в произвольный путь.</summary>
    public void Save(string path)
    {
        // GetFullPath gives a bare file name a directory part; without it GetDirectoryName would
        // return an empty string and CreateDirectory would throw.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
    }
}
