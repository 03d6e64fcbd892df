/*
 * Turns an HTTP request into a SpeechRequest record holding text, language, format, sample rate
 * and four flags. Query strings, form posts, JSON object bodies and raw url-encoded bodies are
 * each flattened into one case-insensitive dictionary of strings, where a later value for a key
 * replaces an earlier one. A shared Build step then reads every setting from that dictionary. All
 * keys come from StringTable lookups rather than literals.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Localization;

namespace Host;

internal sealed record SpeechRequest(string Text, string Language, string Format, int SampleRate, bool Wav, bool Streaming, bool Dither, bool Trim) {
	public string GetText() => Text;
	public int GetSampleRate() => SampleRate;
	public bool IsWav() => Wav;
	public bool IsStreaming() => Streaming;
}

internal static class RequestParser {
	/// <summary>
	/// Query text comes from the first of two keys that has a non-empty value. Body parsing reads
	/// only the second key, and that text may be null when the key is absent.
	/// </summary>
	public static SpeechRequest ParseQuery(IQueryCollection query) { Dictionary<string, string> values = ToDictionary(query); return Build(FirstNonEmpty(values, StringTable.GetString107(), StringTable.GetString108()), values); }
	public static async Task<SpeechRequest> ParseRequestAsync(HttpRequest request) {
		Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (request.HasFormContentType) {
			IFormCollection form = await request.ReadFormAsync();
			foreach (KeyValuePair<string, StringValues> pair in form) {
				values[pair.Key] = LastValue(pair.Value);
			}
		} else {
			// The body is read as UTF-8 whatever charset the request declares.
			using (StreamReader reader = new StreamReader(request.Body, Encoding.UTF8)) {
				string body = await reader.ReadToEndAsync();
				bool parsed = false;
				try {
					using (JsonDocument document = JsonDocument.Parse(body)) {
						if (document.RootElement.ValueKind == JsonValueKind.Object) {
							foreach (JsonProperty property in document.RootElement.EnumerateObject()) {
								// Non-string JSON values are stored as their raw JSON text, so the
								// number 5 becomes the string 5 and can still pass the sample-rate
								// and flag checks.
								values[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
							}
							parsed = true;
						}
					}
				} catch (JsonException) {
				}
				// Any body that is not a JSON object falls back to url-encoded parsing, including
				// invalid JSON and a top-level array. For example, a=1&b gives a the value 1 and
				// gives b the table's default string, while a part such as =x is skipped.
				if (!parsed && body.Length > 0) {
					foreach (string part in body.Split('&')) {
						string[] pair = part.Split('=', 2);
						if (pair[0].Length > 0) {
							values[Decode(pair[0])] = pair.Length > 1 ? Decode(pair[1]) : StringTable.GetString10();
						}
					}
				}
			}
		}
		return Build(values.GetValueOrDefault(StringTable.GetString108()), values);
	}
	private static Dictionary<string, string> ToDictionary(IQueryCollection query) {
		Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (KeyValuePair<string, StringValues> pair in query) {
			values[pair.Key] = LastValue(pair.Value);
		}
		return values;
	}
	/// <summary>
	/// When a key has no values, the table's default string is returned instead of indexing past
	/// the end.
	/// </summary>
	private static string LastValue(StringValues values) {
		if (values.Count <= 0) {
			return StringTable.GetString10();
		}
		return values[values.Count - 1];
	}
	private static string FirstNonEmpty(Dictionary<string, string> values, params string[] keys) {
		foreach (string key in keys) {
			if (values.TryGetValue(key, out string value) && value.Length > 0) {
				return value;
			}
		}
		return null;
	}
	private static SpeechRequest Build(string text, Dictionary<string, string> values) {
		string language = (values.GetValueOrDefault(StringTable.GetString109()) ?? StringTable.GetString10()).Trim();
		string format = (values.GetValueOrDefault(StringTable.GetString110()) ?? StringTable.GetString10()).Trim();
		string rate = (values.GetValueOrDefault(StringTable.GetString111()) ?? StringTable.GetString10()).Trim();
		// A rate is accepted only when its trimmed text exactly matches an entry in
		// AllowedSampleRates; anything else falls back to 48000.
		int sampleRate = AllowedSampleRates.Contains(rate) ? int.Parse(rate) : 48000;
		// Dither uses an exact, case-sensitive comparison with no trimming, unlike the other
		// flags.
		return new SpeechRequest(text, language.Length > 0 ? language : null, format.Length > 0 ? format : null, sampleRate, ReadBool(values, StringTable.GetString112(), true), ReadBool(values, StringTable.GetString113(), false), values.GetValueOrDefault(StringTable.GetString75()) == StringTable.GetString114(), ReadTrim(values));
	}
	private static bool ReadTrim(Dictionary<string, string> values) {
		return (values.GetValueOrDefault(StringTable.GetString115()) ?? StringTable.GetString10()).Trim().Equals(StringTable.GetString116(), StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// A missing or blank value gives defaultValue. Any other value counts as true unless, after
	/// lowercasing, it equals one of four table strings, so an unrecognised word such as maybe
	/// reads as true.
	/// </summary>
	private static bool ReadBool(Dictionary<string, string> values, string key, bool defaultValue) {
		string value = (values.GetValueOrDefault(key) ?? StringTable.GetString10()).Trim().ToLowerInvariant();
		if (value.Length == 0) {
			return defaultValue;
		}
		bool isFalse = value == StringTable.GetString117() || value == StringTable.GetString118() || value == StringTable.GetString119() || value == StringTable.GetString120();
		return !isFalse;
	}
	/// <summary>
	/// Plus signs become spaces before percent-decoding, so an encoded %2B still comes out as a
	/// literal plus.
	/// </summary>
	private static string Decode(string text) {
		return Uri.UnescapeDataString(text.Replace('+', ' '));
	}
	private static readonly string[] AllowedSampleRates = new string[] { StringTable.GetString121(), StringTable.GetString122(), StringTable.GetString123() };
}
