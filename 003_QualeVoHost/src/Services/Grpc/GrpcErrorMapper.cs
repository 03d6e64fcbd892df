/*
 * Translates the error code carried by an SttException into a gRPC status code, so each failure
 * category reaches the client as a matching status. MapException builds on MapCode by wrapping
 * that code and the exception message into an RpcException that the streaming service throws.
 */
using Grpc.Core;
using QualeVo.Core.Errors;

namespace QualeVo.Host.Services.Grpc;

/// <summary>
/// Maps SttException to gRPC StatusCode.
/// </summary>
public static class GrpcErrorMapper
{
    /// <summary>
    /// Maps an SttException to a gRPC StatusCode based on its ErrorCode.
    /// </summary>
    public static StatusCode MapCode(SttException ex)
    {
        // Several codes share a status: for example, ModelNotFound gives NotFound while
        // ModelNotRegistered gives FailedPrecondition, and ResultStoreCapacityWarning counts as
        // ResourceExhausted like ResultStoreFull. Any code not listed falls to Internal, as
        // OutputWriteFailed does explicitly.
        return ex.ErrorCode switch
        {
            ErrorCodes.InvalidRequest or ErrorCodes.UnsupportedFormat or
            ErrorCodes.MissingRequiredConfig or ErrorCodes.InvalidSessionState or
            ErrorCodes.InvalidMetadata => StatusCode.InvalidArgument,

            ErrorCodes.ModelNotFound or ErrorCodes.ModelPackageIncomplete or
            ErrorCodes.ModelQuarantined => StatusCode.NotFound,

            ErrorCodes.ModelNotRegistered => StatusCode.FailedPrecondition,

            ErrorCodes.SessionNotFound or ErrorCodes.OutputPathNotFound => StatusCode.NotFound,

            ErrorCodes.Timeout => StatusCode.DeadlineExceeded,

            ErrorCodes.ServiceShuttingDown => StatusCode.Unavailable,

            ErrorCodes.OutOfMemory or ErrorCodes.LockContentionTimeout => StatusCode.ResourceExhausted,

            ErrorCodes.SchedulerError or ErrorCodes.InferenceBackendCrash => StatusCode.Aborted,

            ErrorCodes.DecoderError or ErrorCodes.InternalError => StatusCode.Internal,

            ErrorCodes.InferenceBackendUnavailable or ErrorCodes.RuntimeNotInstalled or
            ErrorCodes.ModelAdapterNotFound => StatusCode.Unavailable,

            ErrorCodes.ResultStoreFull or ErrorCodes.ResultStoreCapacityWarning or
            ErrorCodes.SupplementalOutputFailed => StatusCode.ResourceExhausted,

            ErrorCodes.OutputWriteFailed => StatusCode.Internal,

            _ => StatusCode.Internal
        };
    }

    /// <summary>
    /// Maps an SttException to a gRPC RpcException.
    /// </summary>
    public static RpcException MapException(SttException ex)
    {
        // The exception message becomes the status detail text seen by the client.
        return new RpcException(new Status(MapCode(ex), ex.Message));
    }
}
