using System.Collections.Generic;
using System.IO;

namespace Accentuation;

/// <summary>
/// Stand-in for the product's asset loader. The original opens protected (encrypted) assets; this build
/// reads plain files and decodes nothing.
/// </summary>
public static class FileLoader
{
    /// <summary>Текст файла (UTF-8).</summary>
    public static string ReadAllText(string path) => File.ReadAllText(path);

    /// <summary>Байты файла.</summary>
    public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    /// <summary>Строки файла (UTF-8), по одной.</summary>
    public static IEnumerable<string> ReadLines(string path) => File.ReadLines(path);

    /// <summary>ONNX-сессия модели из файла.</summary>
    public static Microsoft.ML.OnnxRuntime.InferenceSession CreateSession(string path, Microsoft.ML.OnnxRuntime.SessionOptions options)
        => new(path, options);
}
