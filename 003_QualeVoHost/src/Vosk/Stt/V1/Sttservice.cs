#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace Vosk.Stt.V1 {
  /// <summary>
  /// Streaming recognition service (vosk.stt.v1.SttService).
  /// </summary>
  public static partial class SttService
  {
    /// <summary>
    /// The fully qualified name sent on the wire; it must match the package and service in the
    /// .proto, or clients built from it get Unimplemented.
    /// </summary>
    static readonly string __ServiceName = "vosk.stt.v1.SttService";

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      // Messages that implement IBufferMessage are written straight into the transport's buffer
      // writer, with no intermediate byte array.
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        // The payload length has to be set before GetBufferWriter is used, so this order cannot
        // change.
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      // Fallback for messages without buffer support: serialize to a new array and hand it over in
      // one call.
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
      /// <summary>
      /// Computed once per message type through the generic static, so the reflection check does
      /// not run on every call.
      /// </summary>
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      // Buffer messages parse from the read-only sequence without copying; others need a
      // contiguous new buffer.
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

    /// <summary>
    /// One marshaller per message type; both directions share the same serialize helper and differ
    /// only in the parser.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Vosk.Stt.V1.StreamingRecognitionRequest> __Marshaller_vosk_stt_v1_StreamingRecognitionRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Vosk.Stt.V1.StreamingRecognitionRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Vosk.Stt.V1.StreamingRecognitionResponse> __Marshaller_vosk_stt_v1_StreamingRecognitionResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::Vosk.Stt.V1.StreamingRecognitionResponse.Parser));

    /// <summary>
    /// DuplexStreaming: both sides stream independently; the method name must match the rpc name in
    /// the .proto.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Vosk.Stt.V1.StreamingRecognitionRequest, global::Vosk.Stt.V1.StreamingRecognitionResponse> __Method_StreamingRecognize = new grpc::Method<global::Vosk.Stt.V1.StreamingRecognitionRequest, global::Vosk.Stt.V1.StreamingRecognitionResponse>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "StreamingRecognize",
        __Marshaller_vosk_stt_v1_StreamingRecognitionRequest,
        __Marshaller_vosk_stt_v1_StreamingRecognitionResponse);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      // Index 0 assumes this is the first service declared in the .proto file.
      get { return global::Vosk.Stt.V1.SttReflection.Descriptor.Services[0]; }
    }

    /// <summary>Base class for server-side implementations of SttService</summary>
    [grpc::BindServiceMethod(typeof(SttService), "BindService")]
    public abstract partial class SttServiceBase
    {
      /// <summary>
      /// Two-way streaming: send config then audio chunks, receive
      /// interim and final hypotheses.
      /// </summary>
      /// <param name="requestStream">Used for reading requests from the client.</param>
      /// <param name="responseStream">Used for sending responses back to the client.</param>
      /// <param name="context">The context of the server-side call handler being invoked.</param>
      /// <returns>A task indicating completion of the handler.</returns>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual global::System.Threading.Tasks.Task StreamingRecognize(grpc::IAsyncStreamReader<global::Vosk.Stt.V1.StreamingRecognitionRequest> requestStream, grpc::IServerStreamWriter<global::Vosk.Stt.V1.StreamingRecognitionResponse> responseStream, grpc::ServerCallContext context)
      {
        // Default when a subclass does not override the method: the client receives status
        // Unimplemented.
        throw new grpc::RpcException(new grpc::Status(grpc::StatusCode.Unimplemented, ""));
      }

    }

    /// <summary>Client for SttService</summary>
    public partial class SttServiceClient : grpc::ClientBase<SttServiceClient>
    {
      /// <summary>Creates a new client for SttService</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public SttServiceClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for SttService that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public SttServiceClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected SttServiceClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected SttServiceClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      /// <summary>
      /// Two-way streaming: send config then audio chunks, receive
      /// interim and final hypotheses.
      /// </summary>
      /// <param name="headers">The initial metadata to send with the call. This parameter is optional.</param>
      /// <param name="deadline">An optional deadline for the call. The call will be cancelled if deadline is hit.</param>
      /// <param name="cancellationToken">An optional token for canceling the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::Vosk.Stt.V1.StreamingRecognitionRequest, global::Vosk.Stt.V1.StreamingRecognitionResponse> StreamingRecognize(grpc::Metadata headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        // Folds the separate arguments into CallOptions and delegates to the overload below.
        return StreamingRecognize(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      /// <summary>
      /// Two-way streaming: send config then audio chunks, receive
      /// interim and final hypotheses.
      /// </summary>
      /// <param name="options">The options for the call.</param>
      /// <returns>The call object.</returns>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::Vosk.Stt.V1.StreamingRecognitionRequest, global::Vosk.Stt.V1.StreamingRecognitionResponse> StreamingRecognize(grpc::CallOptions options)
      {
        // Request is null because in a duplex call the messages go through the returned call's
        // request stream.
        return CallInvoker.AsyncDuplexStreamingCall(__Method_StreamingRecognize, null, options);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected override SttServiceClient NewInstance(ClientBaseConfiguration configuration)
      {
        // ClientBase uses this to build copies of the client with a different configuration, for
        // example with added interceptors.
        return new SttServiceClient(configuration);
      }
    }

    /// <summary>Creates service definition that can be registered with a server</summary>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static grpc::ServerServiceDefinition BindService(SttServiceBase serviceImpl)
    {
      // A service definition for hosts that register services by definition rather than through a
      // binder.
      return grpc::ServerServiceDefinition.CreateBuilder()
          .AddMethod(__Method_StreamingRecognize, serviceImpl.StreamingRecognize).Build();
    }

    /// <summary>Register service method implementations with a service binder. Useful when customizing the service binding logic.
    /// Note: this method is part of an experimental API that can change or be removed without any prior notice.</summary>
    /// <param name="serviceBinder">Service methods will be bound by calling <c>AddMethod</c> on this object.</param>
    /// <param name="serviceImpl">An object implementing the server-side handling logic.</param>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    public static void BindService(grpc::ServiceBinderBase serviceBinder, SttServiceBase serviceImpl)
    {
      // A null implementation is passed through as a null handler, so the method can be registered
      // for its description only, without a handler.
      serviceBinder.AddMethod(__Method_StreamingRecognize, serviceImpl == null ? null : new grpc::DuplexStreamingServerMethod<global::Vosk.Stt.V1.StreamingRecognitionRequest, global::Vosk.Stt.V1.StreamingRecognitionResponse>(serviceImpl.StreamingRecognize));
    }

  }
}
#endregion
