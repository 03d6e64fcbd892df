namespace QualeVo.Core.Errors;

/// <summary>Ошибка распознавания с кодом из <see cref="ErrorCodes"/>.</summary>
public sealed class SttException(string errorCode, string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// ErrorCode carries one of the ErrorCodes strings, while the message stays free text. Branch
    /// on the code, since the message text can vary for the same failure.
    /// </summary>
    public string ErrorCode { get; } = errorCode;
}

/// <summary>Коды ошибок распознавания (их переводит в статусы gRPC GrpcErrorMapper).</summary>
public static class ErrorCodes
{
    /// <summary>
    /// ErrorCode holds these string values, not the constant names, so each value must stay
    /// distinct. Two constants sharing a string would be indistinguishable to anything that maps
    /// codes to statuses. The values all use lower snake_case.
    /// </summary>
    public const string InvalidRequest = "invalid_request";
    public const string UnsupportedFormat = "unsupported_format";
    public const string MissingRequiredConfig = "missing_required_config";
    public const string InvalidSessionState = "invalid_session_state";
    public const string InvalidMetadata = "invalid_metadata";
    public const string ModelNotFound = "model_not_found";
    public const string ModelPackageIncomplete = "model_package_incomplete";
    public const string ModelQuarantined = "model_quarantined";
    public const string ModelNotRegistered = "model_not_registered";
    public const string SessionNotFound = "session_not_found";
    public const string OutputPathNotFound = "output_path_not_found";
    public const string Timeout = "timeout";
    public const string ServiceShuttingDown = "service_shutting_down";
    public const string OutOfMemory = "out_of_memory";
    public const string LockContentionTimeout = "lock_contention_timeout";
    public const string SchedulerError = "scheduler_error";
    public const string InferenceBackendCrash = "inference_backend_crash";
    public const string DecoderError = "decoder_error";
    public const string InternalError = "internal_error";
    public const string InferenceBackendUnavailable = "inference_backend_unavailable";
    public const string RuntimeNotInstalled = "runtime_not_installed";
    public const string ModelAdapterNotFound = "model_adapter_not_found";
    public const string ResultStoreFull = "result_store_full";
    public const string ResultStoreCapacityWarning = "result_store_capacity_warning";
    public const string SupplementalOutputFailed = "supplemental_output_failed";
    public const string OutputWriteFailed = "output_write_failed";
}
