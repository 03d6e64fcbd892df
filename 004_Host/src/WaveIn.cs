using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace Host {
	internal static class WaveIn {
		sealed class WaveInException : Exception {
			public WaveInException (string message) : base (message) {}
		}
		delegate void WaveInCallback (nint handle, uint message, nint instance, nint param1, nint param2);
		struct WaveFormat {
			public ushort FormatTag;
			public ushort Channels;
			public uint SamplesPerSec;
			public uint AvgBytesPerSec;
			public ushort BlockAlign;
			public ushort BitsPerSample;
			public ushort ExtraSize;
		}
		struct WaveHeader {
			public nint Data;
			public uint BufferLength;
			public uint BytesRecorded;
			public nint User;
			public uint Flags;
			public uint Loops;
			public nint Next;
			public nint Reserved;
		}
		[DllImport ("winmm.dll", EntryPoint = "waveInOpen")]
		static extern int WaveInOpen (out nint handle, uint deviceId, ref WaveFormat format, nint callback, nint instance, uint flags);
		[DllImport ("winmm.dll", EntryPoint = "waveInPrepareHeader")]
		static extern int WaveInPrepareHeader (nint handle, nint header, int size);
		[DllImport ("winmm.dll", EntryPoint = "waveInAddBuffer")]
		static extern int WaveInAddBuffer (nint handle, nint header, int size);
		[DllImport ("winmm.dll", EntryPoint = "waveInStart")]
		static extern int WaveInStart (nint handle);
		[DllImport ("winmm.dll", EntryPoint = "waveInStop")]
		static extern int WaveInStop (nint handle);
		[DllImport ("winmm.dll", EntryPoint = "waveInReset")]
		static extern int WaveInReset (nint handle);
		[DllImport ("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
		static extern int WaveInUnprepareHeader (nint handle, nint header, int size);
		[DllImport ("winmm.dll", EntryPoint = "waveInClose")]
		static extern int WaveInClose (nint handle);
		const uint WaveMapper = 0xFFFFFFFF;
		const uint CallbackFunction = 0x00030000;
		const uint WimData = 0x3C0;
		/// <summary>
		/// Tries rates in order and stops at the first that works; only WaveInException moves on to
		/// the next rate, other failures propagate.
		/// </summary>
		public static async Task CaptureWithFallbackAsync (int seconds, Action<int> onRateSelected, Func<byte[], Task> chunkHandler, CancellationToken cancellation = default) {
			int[] rates = new int[] {16000, 48000, 44100};
			foreach (var rate in rates) {
				try {
					await CaptureAtRate (rate, seconds, onRateSelected, chunkHandler, cancellation);
					return;
				} catch (WaveInException) {
					continue;
				}
			}
			throw new InvalidOperationException (StringTable.GetString560 ());
		}
		/// <summary>
		/// Records 16-bit mono PCM for the given seconds with four rotating buffers, passing each
		/// filled buffer to chunkHandler in arrival order.
		/// </summary>
		static async Task CaptureAtRate (int sampleRate, int seconds, Action<int> onRateSelected, Func<byte[], Task> chunkHandler, CancellationToken cancellation) {
			var context = new CaptureContext () { ChunkHandler = chunkHandler };
			WaveFormat format = new WaveFormat () {
				FormatTag = 1,
				Channels = 1,
				SamplesPerSec = (uint)sampleRate,
				AvgBytesPerSec = (uint) (sampleRate * 2 * 1),
				BlockAlign = 2,
				BitsPerSample = 16,
				ExtraSize = 0
			};
			// 200 ms of audio per buffer: at 16000 Hz that is 16000 * 2 * 200 / 1000 = 6400 bytes.
			int bufferSize = (sampleRate * 2 * 200) / 1000;
			var headers = new IntPtr[4];
			var handles = new GCHandle[4];
			context.StopFlag = 0;
			context.CaptureError = null;
			context.PendingTask = Task.CompletedTask;
			context.SyncRoot = new object ();
			context.WaveHandle = IntPtr.Zero;
			// The delegate must stay reachable while native code may call through its pointer; the
			// GC.KeepAlive in the finally block guarantees that.
			WaveInCallback callback = new WaveInCallback (context.OnWaveInData);
			nint callbackPointer = Marshal.GetFunctionPointerForDelegate (callback);
			if (WaveInOpen (out context.WaveHandle, WaveMapper, ref format, callbackPointer, IntPtr.Zero, CallbackFunction) != 0)
				throw new WaveInException ($"{StringTable.GetString554 ()}{sampleRate}{StringTable.GetString555 ()}");
			try {
				for (int i = 0; i < 4; i++) {
					byte[] buffer = new byte[bufferSize];
					// Pinned so the native driver can write into the array without the GC moving
					// it.
					handles[i] = GCHandle.Alloc (buffer, GCHandleType.Pinned);
					headers[i] = Marshal.AllocHGlobal (Marshal.SizeOf<WaveHeader> ());
					WaveHeader header = new WaveHeader () {
						Data = handles[i].AddrOfPinnedObject (),
						BufferLength = (uint)bufferSize
					};
					Marshal.StructureToPtr (header, headers[i], false);
					if (WaveInPrepareHeader (context.WaveHandle, headers[i], Marshal.SizeOf<WaveHeader> ()) != 0)
						throw new WaveInException (StringTable.GetString556 ());
					if (WaveInAddBuffer (context.WaveHandle, headers[i], Marshal.SizeOf<WaveHeader> ()) != 0)
						throw new WaveInException (StringTable.GetString557 ());
				}
				if (WaveInStart (context.WaveHandle) != 0)
					throw new WaveInException (StringTable.GetString558 ());
				// Reported only after recording has actually started, so a rate that fails to open
				// or start is never announced.
				onRateSelected (sampleRate);
				try {
					// The extra 150 ms lets the last buffer fill; cancellation just ends the wait
					// early and still goes through the normal stop path.
					await Task.Delay (seconds * 1000 + 150, cancellation);
				} catch (OperationCanceledException) {
				} finally {
					// Set before stop/reset so callbacks fired by the reset return buffers without
					// re-queuing them.
					Volatile.Write (ref context.StopFlag, 1);
					WaveInStop (context.WaveHandle);
					WaveInReset (context.WaveHandle);
				}
				Task pending;
				// Snapshot under the lock because callbacks replace PendingTask; awaiting it
				// drains every queued chunk before cleanup.
				lock (context.SyncRoot) { pending = context.PendingTask; }
				await pending;
				if (context.CaptureError != null)
					throw new InvalidOperationException (StringTable.GetString559 () + context.CaptureError.Message);
			} finally {
				// A failure after buffers were queued leaves them with the driver, so they are
				// returned (not re-queued) first. Headers are unprepared and freed before the pinned
				// buffers are released, so the driver never holds a pointer to unpinned memory.
				Volatile.Write (ref context.StopFlag, 1);
				WaveInReset (context.WaveHandle);
				for (int i = 0; i < 4; i++) {
					if (headers[i] != IntPtr.Zero) {
						WaveInUnprepareHeader (context.WaveHandle, headers[i], Marshal.SizeOf<WaveHeader> ());
						Marshal.FreeHGlobal (headers[i]);
						headers[i] = IntPtr.Zero;
					}
					if (handles[i].IsAllocated)
						handles[i].Free ();
				}
				GC.KeepAlive (callback);
				WaveInClose (context.WaveHandle);
			}
		}
		sealed class CaptureContext {
			public object SyncRoot;
			public Task PendingTask;
			public Func<byte[], Task> ChunkHandler;
			public int StopFlag;
			public nint WaveHandle;
			public Exception CaptureError;
			internal void EnqueueChunk (byte[] chunk) {
				var continuation = new ChunkContinuation () { Chunk = chunk, Owner = this };
				lock (SyncRoot) {
					// Chaining onto the previous task keeps chunks in order and runs at most one
					// handler at a time; Unwrap waits for the handler's own task. A failed handler
					// ends the chain, so its fault reaches the last task, which the capture awaits.
					PendingTask = PendingTask.ContinueWith (continuation.InvokeOnChunk, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).Unwrap ();
				}
			}
			internal void OnWaveInData (nint handle, uint message, nint instance, nint param1, nint param2) {
				// Only data-ready messages carry a buffer; open and close notifications are
				// ignored.
				if (message != WimData)
					return;
				try {
					WaveHeader header = Marshal.PtrToStructure<WaveHeader> (param1);
					if (header.BytesRecorded > 0) {
						byte[] chunk = new byte[header.BytesRecorded];
						Marshal.Copy (header.Data, chunk, 0, chunk.Length);
						// The data is copied out first, then the buffer goes straight back to the
						// driver so recording keeps flowing while the chunk is handled.
						if (Volatile.Read (ref StopFlag) == 0)
							WaveInAddBuffer (WaveHandle, param1, Marshal.SizeOf<WaveHeader> ());
						EnqueueChunk (chunk);
					} else if (Volatile.Read (ref StopFlag) == 0)
						WaveInAddBuffer (WaveHandle, param1, Marshal.SizeOf<WaveHeader> ());
				} catch (Exception error) {
					// Only the first error is kept; exceptions must not escape into the native
					// callback.
					if (CaptureError == null)
						CaptureError = error;
				}
			}
		}
		sealed class ChunkContinuation {
			public byte[] Chunk;
			public CaptureContext Owner;
			internal Task InvokeOnChunk (Task previous) { return previous.IsFaulted ? previous : Owner.ChunkHandler (Chunk); }
		}
	}
}
