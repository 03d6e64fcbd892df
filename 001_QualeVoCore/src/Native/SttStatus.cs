namespace QualeVo.Core.Native;

/// <summary>Коды статуса нативного движка transcribe.dll (отрицательные - ошибки).</summary>
public enum SttStatus
{
    /// <summary>Успех.</summary>
    Ok = 0,
    /// <summary>Успех, аудио усечено до предела окна сессии.</summary>
    OkTruncated = 1,
    /// <summary>Успех, вход очищен от недопустимых значений.</summary>
    OkSanitized = 2,
}
