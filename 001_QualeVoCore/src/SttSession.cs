using System.Diagnostics;
using System.Runtime.InteropServices;
using QualeVo.Core.Audio;

namespace QualeVo.Core;

/// <summary>
/// Сценарий распознавания: поток PCM → VAD → сегменты речи → полный декод этого сегмента.
/// Буфер хранится в частоте сессии; к 16 кГц приводится только при декоде (при 16 кГц — без
/// передискретизации). Финал декодируется по всему буферу высказывания.
/// </summary>
public sealed class SttSession
{
    private readonly IDecoder _decoder;
    private readonly SileroVad _vad;
    private readonly SttConfig _cfg;
    private readonly SileroVadState _vadState = new();

    private readonly List<float> _buffer = new(); // float32 @ _rate
    private readonly List<float> _preroll = new();

    private bool _wantPartials;
    private bool _inSpeech;
    private int _silenceChunks;
    private int _partialMarkSamples;
    private long _consumedSamples;
    private long _speechSamples; // длина речи в сегменте сейчас — нужна декод-ретраю
    private int _rate = 8000; // частота входного потока сессии (из SetConfig)
    private string _prevPartial = "";

    public double BufferedSec => (double)_buffer.Count / _rate;
    public bool InSpeech => _inSpeech;
    public int RateHz => _rate;

    /// <summary>Наблюдатели диагностики: (секунда с начала сессии, вероятность голоса, признак речи) на каждом
    /// чанке VAD; сведения о каждой завершённой реплике.</summary>
    public Action<double, double, bool>? ChunkObserver { get; set; }
    public Action<SttFinalInfo>? FinalObserver { get; set; }

    public SttSession(IDecoder decoder, SileroVad vad, SttConfig cfg)
    {
        _decoder = decoder;
        _vad = vad;
        _cfg = cfg;
    }

    /// <summary>Частота и режим отдачи частичных — по конфигурации клиента.</summary>
    public void SetConfig(int sampleRateHz, bool partialResults)
    {
        _rate = sampleRateHz > 0 ? sampleRateHz : 8000;
        _wantPartials = partialResults;
    }

    /// <summary>Скармливает очередной кусок PCM 16-бит LE (частота = SetConfig).
    /// Возвращает события (частичные/финальные результаты в порядке генерации).</summary>
    public List<SttEvent> Feed(ReadOnlySpan<byte> pcm16)
    {
        var events = new List<SttEvent>();
        var pcm = Pcm16ToFloat(pcm16);
        if (pcm.Length == 0) return events;

        // В родной частоте — буфер фразы; резамп до 16 кГц — для VAD
        var chunk = _rate == 16000 ? pcm : Resampler.Resample(pcm, _rate, 16000);
        var prob = _vad.Process(chunk, _vadState);
        var isSpeech = prob >= _cfg.VadThreshold;
        // The timestamp counts VAD samples, not session-rate samples, so at 8 kHz one second of
        // input advances it by 16000.
        ChunkObserver?.Invoke(_consumedSamples / 16000.0, prob, isSpeech); // время — по 16 кГц-сетке VAD
        _consumedSamples += chunk.Length;

        if (!_inSpeech && !isSpeech)
        {
            _preroll.AddRange(pcm);
            // Preroll is capped at PrerollSec of session-rate audio; for example 0.3 s at 8000 Hz
            // keeps the last 2400 samples.
            var cut = (int)(_cfg.PrerollSec * _rate);
            var over = _preroll.Count - cut;
            if (over > 0) _preroll.RemoveRange(0, over);
        }

        if (isSpeech)
        {
            // Only chunks judged as speech count here, so trailing silence never raises the speech
            // length used by the retry density check.
            _speechSamples += pcm.Length;
            if (!_inSpeech)
            {
                // The preroll joins the buffer only on the first speech chunk, so the buffer
                // always starts with up to PrerollSec of audio from before the speech onset.
                _buffer.AddRange(_preroll); // предыстория — даёт декодеру начало фразы
                _preroll.Clear();
                _inSpeech = true;
                _silenceChunks = 0;
                _partialMarkSamples = 0;
                _prevPartial = "";
            }
            else
            {
                _silenceChunks = 0;
            }
            _buffer.AddRange(pcm);
        }
        else if (_inSpeech)
        {
            _silenceChunks++;
            // Silence chunks stay in the buffer while counting toward SilenceChunksToEnd; any
            // speech chunk resets the count to zero.
            _buffer.AddRange(pcm); // небольшой хвост пауз помогает декодеру
            if (_silenceChunks >= _cfg.SilenceChunksToEnd)
            {
                EmitFinal(events, endpoint: true);
                return events;
            }
        }

        // The length check also covers the preroll and the silence tail, because BufferedSec
        // measures the whole buffer.
        if (_inSpeech && BufferedSec >= _cfg.MaxUtteranceSec)
        {
            EmitFinal(events, endpoint: false); // принудительный сброс длинной речи
            return events;
        }

        if (_wantPartials && _inSpeech &&
            BufferedSec - (double)_partialMarkSamples / _rate >= _cfg.PartialIntervalSec)
        {
            // Частичный — декод только нового хвоста после прошлой отметки

            var tail = _buffer.GetRange(_partialMarkSamples, _buffer.Count - _partialMarkSamples);
            var text = Decode(tail);
            // The mark moves even when the text is empty or repeated, so the same audio is never
            // decoded twice for partials.
            _partialMarkSamples = _buffer.Count;
            // Не шлём пустых и дублей.
            if (text.Length > 0 && text != _prevPartial)
            {
                events.Add(new SttEvent(SttEventKind.Partial, text, false));
                _prevPartial = text;
            }
        }

        return events;
    }

    /// <summary>Принудительно закрывает активное высказывание (напр. по завершении звонка).</summary>
    public List<SttEvent> Flush()
    {
        var events = new List<SttEvent>();
        // Flush emits nothing when no speech is active, and the preroll is kept.
        if (_inSpeech && _buffer.Count > 0) EmitFinal(events, endpoint: true);
        return events;
    }

    private void EmitFinal(List<SttEvent> events, bool endpoint)
    {
        var sw = Stopwatch.StartNew();
        var text = Decode(_buffer);

        // Декод-ретрай: при низкой плотности текста перекодируем буфер без его начала.
        var retried = false;
        // Empty text skips the retry, because density is only measured on non-empty output.
        if (_cfg.DecodeRetry && text.Length > 0)
        {
            var speechSec = (double)_speechSamples / _rate;
            if (speechSec >= _cfg.RetryTextMinSec && text.Length / speechSec < _cfg.RetryTextRate)
            {
                // The retry drops at most the preroll length and at most a quarter of the buffer,
                // and it runs only if more than one second of audio remains.
                var tail = Math.Min((int)(_cfg.PrerollSec * _rate), _buffer.Count / 4);
                if (tail > 0 && _buffer.Count - tail > _rate)
                {
                    var text2 = Decode(_buffer.GetRange(tail, _buffer.Count - tail));
                    // The retry result is kept only when it is strictly longer, so the first
                    // decode wins a tie.
                    if (text2.Length > text.Length)
                    {
                        Log.Info($"декод-ретрай: плотность {text.Length / speechSec:F1} симв/с при {speechSec:F1} c речи, " +
                                 $"текст {text.Length}→{text2.Length} симв.");
                        text = text2;
                        retried = true;
                    }
                }
            }
        }

        sw.Stop();
        // NotifyFinal has to run before ResetUtterance, because it reads _buffer and
        // _speechSamples.
        NotifyFinal(text, (int)sw.ElapsedMilliseconds, retried);
        ResetUtterance();
        // The utterance is reset even when the text is empty, but only non-empty text produces a
        // Final event.
        if (text.Length > 0) events.Add(new SttEvent(SttEventKind.Final, text, endpoint));
    }

    /// <summary>Передаёт реплику наблюдателю истории: PCM — в частоте сессии.</summary>
    private void NotifyFinal(string text, int decodeMs, bool retried)
    {
        if (FinalObserver is null || text.Length == 0 || _buffer.Count == 0) return;
        try
        {
            var pcm = new byte[_buffer.Count * 2];
            double sum = 0;
            for (var i = 0; i < _buffer.Count; i++)
            {
                var m = _buffer[i];
                sum += m * m;
                // Samples are scaled by 32767 here but by 1/32768 on input, and the clamp keeps
                // 1.0 in range.
                var s = (short)Math.Clamp(MathF.Round(m * 32767f), short.MinValue, short.MaxValue);
                pcm[i * 2] = (byte)(s & 0xFF);
                pcm[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            // This value is the RMS of the buffer, not its maximum sample.
            var peak = Math.Sqrt(sum / _buffer.Count);
            FinalObserver(new SttFinalInfo(text, pcm, _rate,
                (int)(_buffer.Count * 1000L / _rate), (int)(_speechSamples * 1000L / _rate), decodeMs, peak, retried));
        }
        catch (Exception ex)
        {
            Log.Error($"история: реплика не передана наблюдателю: {ex.Message}");
        }
    }

    private void ResetUtterance()
    {
        _buffer.Clear();
        _inSpeech = false;
        _silenceChunks = 0;
        _partialMarkSamples = 0;
        _speechSamples = 0;
        _prevPartial = "";
    }

    private string Decode(List<float> raw)
    {
        if (raw.Count == 0) return "";
        // Резамп — только если частота потока не 16 кГц
        if (_rate == 16000) return _decoder.Transcribe(CollectionsMarshal.AsSpan(raw)).Text;
        var resampled = Resampler.Resample(raw.ToArray(), _rate, 16000);
        return _decoder.Transcribe(resampled).Text;
    }

    public static float[] Pcm16ToFloat(ReadOnlySpan<byte> bytes)
    {
        // An odd trailing byte is dropped, since only whole 16-bit little-endian samples are read.
        var n = bytes.Length / 2;
        var result = new float[n];
        for (var i = 0; i < n; i++)
            result[i] = BitConverter.ToInt16(bytes.Slice(i * 2, 2)) / 32768f;
        return result;
    }
}
