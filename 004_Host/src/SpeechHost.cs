/*
 * Runs an HTTP speech endpoint on Kestrel around a SpeechService. StartServerAsync configures the
 * service, builds a slim web app with exception-logging middleware, a health route, GET and POST
 * routes sharing one path, and a 404 fallback. It then prepares the service after the server is
 * already listening. GET branches on query keys into a self-test, a voice list or a synthesis,
 * while POST parses the request. Streaming requests go to SpeechStreamResult; all others are
 * synthesized whole and returned as an audio file, with exception types mapped to status codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ZalriNor.App;
using Localization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Host
{
	internal sealed class SpeechHost
	{
		/// <summary>
		/// Created once in the constructor and reused across start and stop cycles; StopServerAsync
		/// resets it rather than replacing it.
		/// </summary>
		private SpeechService speechService;

		private readonly AppConfig config;

		/// <summary>
		/// Non-null only from a successful StartAsync until StopServerAsync begins; IsRunning reads
		/// nothing else.
		/// </summary>
		private WebApplication server;

		public SpeechHost(AppConfig config)
		{
			this.config = config;
			speechService = new SpeechService(config);
		}

		public bool IsRunning()
		{
			return server != null;
		}

		public SpeechService GetSpeechService()
		{
			return speechService;
		}

		public async Task StartServerAsync(int port, AppConfig config)
		{
			// A second start while running is ignored, so the port and config of the first call
			// stay in effect.
			if (server != null)
			{
				return;
			}
			// Configure runs before the app is built, so the service is set up before any request
			// can arrive.
			speechService.Configure(config.TtsStreams);
			WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
			// Removing the framework's log providers leaves this class's Logger calls as the only
			// output.
			builder.Logging.ClearProviders();
			builder.WebHost.ConfigureKestrel(options => ListenOn(options, port, config.BindAddress));
			WebApplication app = builder.Build();
			// Registered before the routes, so it wraps every endpoint handler, the fallback
			// included.
			app.Use(InvokeAsync);
			app.MapGet(StringTable.GetString600(), () => HealthCheck());
			app.MapGet(StringTable.GetString316(), (HttpRequest request) => HandleGetRequest(request, config));
			app.MapPost(StringTable.GetString316(), (HttpRequest request) => HandleSynthesizeRequest(request));
			app.MapFallback(() => NotFound());
			await app.StartAsync();
			// Assigned only after StartAsync returns, so a failed start leaves IsRunning false.
			// Prepare runs afterwards, so requests can arrive while it is still preparing.
			server = app;
			Stopwatch stopwatch = Stopwatch.StartNew();
			await Task.Run(() => speechService.Prepare());
			Logger.LogInfo($"{StringTable.GetString601()}{stopwatch.ElapsedMilliseconds}{StringTable.GetString474()}");
			// Any address that IsLocalBinding rejects counts as exposed and triggers the extra
			// message below.
			bool exposed = !IsLocalBinding(config.BindAddress);
			Logger.LogInfo($"{StringTable.GetString602()}{(exposed ? config.BindAddress.Trim() : StringTable.GetString16())}{StringTable.GetString603()}{port}{StringTable.GetString73()}{StringTable.GetString604()}{config.Language}{StringTable.GetString605()}{config.Voice}{StringTable.GetString29()}");
			if (exposed)
			{
				Logger.LogInfo(StringTable.GetString606() + config.BindAddress + StringTable.GetString607());
			}
		}

		private static void ListenOn(KestrelServerOptions options, int port, string bindAddress)
		{
			// A null address is replaced before trimming so the comparisons below never see null.
			string text = (bindAddress ?? StringTable.GetString10()).Trim();
			if (IsLocalBinding(text))
			{
				options.Listen(IPAddress.Loopback, port);
				return;
			}
			if (text.Equals(StringTable.GetString85(), StringComparison.OrdinalIgnoreCase))
			{
				options.ListenAnyIP(port);
				return;
			}
			if (IPAddress.TryParse(text, out var address))
			{
				options.Listen(address, port);
				if (!IPAddress.IsLoopback(address))
				{
					options.Listen(IPAddress.Loopback, port);
				}
				return;
			}
			// Text that is neither special nor an IP address falls back to loopback only, after a
			// warning.
			Logger.LogWarning(StringTable.GetString86() + bindAddress + StringTable.GetString87());
			options.Listen(IPAddress.Loopback, port);
		}

		private static bool IsLocalBinding(string address)
		{
			// Null, empty and whitespace-only addresses all count as local, matching the loopback
			// fallback in ListenOn.
			if (!string.IsNullOrWhiteSpace(address))
			{
				string text = address.Trim();
				if (!text.Equals(StringTable.GetString88(), StringComparison.OrdinalIgnoreCase))
				{
					return text == StringTable.GetString16() || text == StringTable.GetString89();
				}
				return true;
			}
			return true;
		}

		public async Task StopServerAsync()
		{
			if (server == null)
			{
				return;
			}
			// The field is cleared before the awaits, so IsRunning reports false at once and an
			// overlapping stop returns early.
			WebApplication app = server;
			server = null;
			await app.StopAsync();
			await app.DisposeAsync();
			speechService.Reset();
			Logger.LogInfo(StringTable.GetString608());
		}

		private static async Task InvokeAsync(HttpContext context, Func<Task> next)
		{
			try
			{
				await next();
			}
			catch (Exception ex)
			{
				Logger.LogWarning($"{StringTable.GetString681()}{context.Request.Method}{StringTable.GetString73()}{context.Request.Path}{StringTable.GetString43()}{ex}");
				// The rethrow keeps the original stack; this middleware only logs and never
				// changes the response.
				throw;
			}
		}

		private static IResult HealthCheck()
		{
			return Results.Json(new HealthResponse(StringTable.GetString587(), StringTable.GetString5(), StringTable.GetString19()));
		}

		private static IResult NotFound()
		{
			return Results.Text(StringTable.GetString588(), StringTable.GetString589(), null, 404);
		}

		private static void FillRandomChars(Span<char> chars, int state)
		{
			for (int i = 0; i < chars.Length; i++)
			{
				// Each character is drawn independently and uniformly from the characters of one
				// table string.
				chars[i] = StringTable.GetString590()[Random.Shared.Next(StringTable.GetString590().Length)];
			}
		}

		private async Task<IResult> HandleGetRequest(HttpRequest request, AppConfig config)
		{
			// The self-test key is checked first, so a query carrying both keys runs the
			// self-test.
			if (request.Query.ContainsKey(StringTable.GetString682()))
			{
				return await RunSelfTestAsync();
			}
			if (request.Query.ContainsKey(StringTable.GetString683()))
			{
				IReadOnlyList<string> voices = speechService.GetVoiceNames();
				Logger.LogInfo($"{StringTable.GetString684()}{voices.Count}{StringTable.GetString685()}{config.Language}{StringTable.GetString29()}");
				return new NoCacheJsonResult(voices);
			}
			SpeechRequest speechRequest = RequestParser.ParseQuery(request.Query);
			// A missing text yields a permanent redirect that does not preserve the method.
			if (speechRequest.GetText() == null)
			{
				return Results.Redirect(StringTable.GetString316(), true, false);
			}
			if (speechRequest.IsStreaming())
			{
				return new SpeechStreamResult(speechService, speechRequest);
			}
			return await SynthesizeToFileAsync(speechRequest);
		}

		private async Task<IResult> HandleSynthesizeRequest(HttpRequest request)
		{
			SpeechRequest speechRequest = await RequestParser.ParseRequestAsync(request);
			// A streaming POST without text falls through to SynthesizeToFileAsync, which issues
			// the redirect.
			if (speechRequest.GetText() != null && speechRequest.IsStreaming())
			{
				return new SpeechStreamResult(speechService, speechRequest);
			}
			return await SynthesizeToFileAsync(speechRequest);
		}

		private async Task<IResult> RunSelfTestAsync()
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			try
			{
				// The random 8-character suffix makes each self-test text different.
				string suffix = string.Create(8, 0, FillRandomChars);
				SpeechRequest testRequest = new SpeechRequest(StringTable.GetString591() + suffix, null, null, 48000, true, true, false, false);
				await speechService.SynthesizeAsync(testRequest);
				return Results.Text($"{StringTable.GetString592()}{stopwatch.ElapsedMilliseconds}{StringTable.GetString593()}", StringTable.GetString589());
			}
			catch (Exception ex)
			{
				Logger.LogWarning(StringTable.GetString594() + ex.Message);
				// Failure becomes a 503 whose body names the exception type and message.
				return Results.Text(StringTable.GetString595() + ex.GetType().Name + StringTable.GetString43() + ex.Message, StringTable.GetString589(), null, 503);
			}
		}

		private async Task<IResult> SynthesizeToFileAsync(SpeechRequest request)
		{
			if (request.GetText() == null)
			{
				return Results.Redirect(StringTable.GetString316(), true, false);
			}
			try
			{
				SynthesisResult result = await speechService.SynthesizeAsync(request);
				// The IsWav flag selects both the encoding and the matching content type for the
				// result's sample rate.
				return Results.File(MessageFormatter.EncodeAudio(result.GetSamples(), result.GetSampleRate(), request.IsWav()), MessageFormatter.FormatContentType(result.GetSampleRate(), request.IsWav()));
			}
			catch (InvalidRequestException)
			{
				return Results.Text(StringTable.GetString596(), StringTable.GetString589(), null, 400);
			}
			catch (ArgumentException)
			{
				return Results.Text(StringTable.GetString597(), StringTable.GetString589(), null, 400);
			}
			catch (EngineUnavailableException)
			{
				return Results.Text(StringTable.GetString127(), StringTable.GetString589(), null, 503);
			}
			catch (LicenseExpiredException)
			{
				return Results.Text(StringTable.GetString27(), StringTable.GetString589(), null, 503);
			}
			catch (Exception ex)
			{
				Logger.LogWarning(StringTable.GetString598() + ex.Message);
				return Results.Text(StringTable.GetString599(), null, null, 500);
			}
		}
	}
}
