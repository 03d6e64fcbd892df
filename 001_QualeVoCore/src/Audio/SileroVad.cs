namespace QualeVo.Core.Audio;

using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

/// <summary>
/// Рекуррентное состояние Silero VAD (тензоры h/c), переносимое между окнами.
/// </summary>
public sealed class SileroVadState
{
    /// <summary>
    /// Sized for the 2×1×64 h/c tensors passed to the model; changing it breaks the tensor shape in
    /// RunWindow.
    /// </summary>
    public float[] H { get; } = new float[128]; // 2×1×64 float
    public float[] C { get; } = new float[128];

    /// <summary>Сброс обоих тензоров состояния в ноль (начало новой записи/сегмента).</summary>
    public void Reset()
    {
        Array.Clear(H);
        Array.Clear(C);
    }
}

/// <summary>
/// Silero VAD в ONNX: окна по 512 сэмплов при 16 kHz, на выходе вероятность речи.
/// </summary>
public sealed class SileroVad : IDisposable
{
    public const int Window = 512;          // окно 16kHz
    public const int SampleRate = 16000;

    private readonly InferenceSession _session;

    /// <summary>Путь к модели по умолчанию: &lt;baseDir&gt;/models/silero_vad.onnx.</summary>
    public static string DefaultModelPath =>
        Path.Combine(AppContext.BaseDirectory, "models", "silero_vad.onnx");

    /// <summary>Загрузить модель. Throws FileNotFoundException, если файла нет.</summary>
    public SileroVad(string? modelPath = null)
    {
        string path = modelPath ?? DefaultModelPath;
        if (!File.Exists(path))
            throw new FileNotFoundException("Silero VAD не найден: " + path);

        using var opts = new SessionOptions
        {
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
            IntraOpNumThreads = 1,
            InterOpNumThreads = 1,
        };
        // Single-threaded options keep a VAD call from competing with the recogniser for cores.
        _session = new InferenceSession(Artifacts.Resolve(path), opts);
    }

    /// <summary>
    /// Максимальная вероятность речи по окнам из Window сэмплов; хвост дополняется нулями.
    /// Состояние обновляется после каждого окна.
    /// </summary>
    public double Process(ReadOnlySpan<float> audio16k, SileroVadState state)
    {
        double max = 0;
        int n = audio16k.Length;
        // A short final window is zero-padded to 512 samples; empty input runs no window and
        // returns 0.
        for (int start = 0; start < n; start += Window)
        {
            int take = Math.Min(Window, n - start);
            // A fresh buffer per window is needed because the tensor wraps this array, and it must
            // be zero beyond take.
            var input = new float[Window];
            audio16k.Slice(start, take).CopyTo(input);
            // State carries across windows, so windows must be fed in order; reset the state
            // before unrelated audio.
            float p = RunWindow(input, state);
            if (p > max) max = p;
        }
        return max;
    }

    private float RunWindow(float[] input512, SileroVadState state)
    {
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(input512, new[] { 1, Window })),
            NamedOnnxValue.CreateFromTensor("h",     new DenseTensor<float>(state.H,    new[] { 2, 1, 64 })),
            NamedOnnxValue.CreateFromTensor("c",     new DenseTensor<float>(state.C,    new[] { 2, 1, 64 })),
            NamedOnnxValue.CreateFromTensor("sr",    new DenseTensor<long>(new long[] { SampleRate }, new[] { 1 })),
        };

        using var outputs = _session.Run(inputs);
        var results = outputs.ToArray();

        //  output[0] — вероятность речи
        float p = results[0].AsTensor<float>()[0, 0];

        //  output[1] = "hn" (2×1×64), output[2] = "cn" (2×1×64) — новое состояние
        var hn = results[1].AsTensor<float>();
        var cn = results[2].AsTensor<float>();
        int i = 0;
        // The new hn/cn values are copied element by element into the existing arrays, so callers
        // holding H and C see the update.
        foreach (var v in hn) state.H[i++] = v;
        i = 0;
        foreach (var v in cn) state.C[i++] = v;

        return p;
    }

    public void Dispose() => _session.Dispose();
}
