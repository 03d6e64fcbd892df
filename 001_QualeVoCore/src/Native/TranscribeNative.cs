using System.Runtime.InteropServices;

namespace QualeVo.Core.Native;

/// <summary>
/// Managed-обёртка над native-слоем transcribe.dll.
///
/// Строки, возвращаемые dll, живут в её области и копируются при чтении.
/// Структуры (Timings, SessionLimits) передаются по ссылке и начинаются с struct_size.
/// </summary>
internal static partial class TranscribeNative
{
    /// <summary>
    /// Every import resolves against this file name at first call; a missing dll surfaces as
    /// DllNotFoundException at that point, not at load.
    /// </summary>
    private const string Dll = "transcribe.dll";

    // ---- базовые функции (BCL-типы) ----------------------------------------

    /// <summary>Зарегистрировать backend-ы по умолчанию.</summary>
    [LibraryImport(Dll)]
    internal static partial int transcribe_init_backends_default();

    /// <summary>Версия релиза core, например "1.0.0". Строка в области dll.</summary>
    [LibraryImport(Dll)]
    internal static partial nint transcribe_version();

    /// <summary>Git-коммит релиза core. Строка в области dll.</summary>
    [LibraryImport(Dll)]
    internal static partial nint transcribe_version_commit();

    /// <summary>Строковое имя кода статуса; живёт в области dll.</summary>
    [LibraryImport(Dll)]
    internal static partial nint transcribe_status_string(int status);

    /// <summary>Открыть модель (путь UTF-8) и создать сессию.</summary>
    [LibraryImport(Dll, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int transcribe_open(string path, int nThreads, int flags, out nint session);

    /// <summary>Итоговый текст; живёт до конца сессии, копировать до transcribe_session_free.</summary>
    [LibraryImport(Dll)]
    internal static partial nint transcribe_full_text(nint session);

    /// <summary>Аудио было усечено при последнем transcribe_run.</summary>
    [LibraryImport(Dll)]
    internal static partial byte transcribe_was_truncated(nint session);

    /// <summary>Освободить сессию.</summary>
    [LibraryImport(Dll)]
    internal static partial void transcribe_session_free(nint session);

    // ---- массивы и структуры -----------------------------------------------

    /// <summary>Транскрибировать окно PCM-сэмплов.</summary>
    [LibraryImport(Dll)]
    internal static unsafe partial int transcribe_run(nint session, ReadOnlySpan<float> pcm, int nSamples, nint runParams);

    /// <summary>Инициализировать структуру таймингов.</summary>
    [LibraryImport(Dll)]
    internal static unsafe partial void transcribe_timings_init(ref Timings t);

    /// <summary>Снять тайминги последнего transcribe_run.</summary>
    [LibraryImport(Dll)]
    internal static unsafe partial int transcribe_get_timings(nint session, ref Timings t);

    /// <summary>Инициализировать структуру лимитов сессии.</summary>
    [LibraryImport(Dll)]
    internal static unsafe partial void transcribe_session_limits_init(ref SessionLimits l);

    /// <summary>Скопировать лимиты сессии.</summary>
    [LibraryImport(Dll)]
    internal static unsafe partial int transcribe_session_get_limits(nint session, ref SessionLimits l);

    /// <summary>
    /// A null pointer becomes an empty string; otherwise the UTF-8 bytes are copied into a managed
    /// string, so the result stays valid after the dll frees its memory.
    /// </summary>
    internal static string Str(nint p) => p == nint.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? "";
    internal static string Version() => Str(transcribe_version());
    internal static string StatusString(int status) => Str(transcribe_status_string(status));

    // Тайминги последнего run; struct_size в начале.
    [StructLayout(LayoutKind.Sequential)]
    internal struct Timings
    {
        /// <summary>
        /// Must stay the first field and match the native layout; the order and types of the fields
        /// below are part of the contract with transcribe.dll.
        /// </summary>
        public ulong struct_size;
        public float load_ms, mel_ms, encode_ms, decode_ms;
    }

    /// <summary>
    /// Sequential layout with struct_size first; call transcribe_session_limits_init before
    /// transcribe_session_get_limits so the size field is filled in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SessionLimits
    {
        public ulong struct_size;
        /// <summary>
        /// Reordering or retyping these fields shifts every offset the dll writes through.
        /// </summary>
        public int effective_n_ctx;
        public long effective_max_audio_ms;
        public long max_kv_bytes;
    }
}
