using System;
using System.IO;

namespace QualeVo.Core;

/// <summary>
/// Единая точка разрешения путей к артефактам (модели, рантайм). Если задан материализатор,
/// путь пропускается через него, иначе возвращается как есть.
/// </summary>
public static class Artifacts
{
    /// <summary>process-wide материализатор.</summary>
    public static Func<string, string>? Materialize { get; set; }

    /// <summary>
    /// A null materializer or a null result from it both fall back to the unchanged path.
    /// </summary>
    public static string Resolve(string path) => Materialize?.Invoke(path) ?? path;

    /// <summary>
    /// Ищет файл репозитория: явный путь из окружения - иначе поднимается вверх от каталога запуска,
    /// в сборке он лежит в bin/<конфигурация>/net8.0/. Не найден - возвращается кандидат по
    /// умолчанию, дальше проверку существования делает вызывающий.
    /// </summary>
    public static string FindRepoFile(string relativePath, string? envVar = null)
    {
        // An environment path is taken only when it is non-empty and the file exists; otherwise
        // the search continues upward.
        if (envVar != null && Environment.GetEnvironmentVariable(envVar) is { Length: > 0 } env
            && File.Exists(env))
            return env;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, relativePath);
            if (File.Exists(candidate)) return candidate;
        }
        // The returned path may not exist; callers must check before use.
        return Path.Combine(AppContext.BaseDirectory, relativePath);
    }
}
