namespace QualeVo.Core.Config;

/// <summary>Размещение движка: длина окна, которое сеанс копит до вызова движка.</summary>
public sealed class EngineHostingConfig
{
    public int WindowMilliseconds { get; set; } = 1000;
}

// Остальные разделы конфигурации, которые принимает AddQualeVoHost (сейчас не регистрируются).
public sealed class RuntimeConfig;
public sealed class OutputConfig;
public sealed class RuntimeProfilesConfig;
public sealed class ModelCatalogConfig;
public sealed class PackageLayoutConfig;
public sealed class PolicyCompatibilityConfig;
public sealed class HelpersConfig;
