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

internal sealed record SpeechRequest(string Source, string Language, string Format, int SampleRate, bool Mono, bool Normalize, bool Dither, bool Trim) {
	public string GetText() => Source;
	public int GetSampleRate() => SampleRate;
	public bool IsWav() => Mono;
	public bool IsStreaming() => Normalize;
}

internal static class RequestParser {
	/// <summary>
	/// Query text comes from the first of two keys with a non-empty value, or null if neither has
	/// one; the body path reads only the second key.
	/// </summary>
	public static SpeechRequest ParseQuery(IQueryCollection s) { Dictionary<string, string> t = ToDictionary(s); return Build(FirstNonEmpty(t, StringTable.GetString107(), StringTable.GetString108()), t); }
	public static async Task<SpeechRequest> ParseRequestAsync(HttpRequest s) {
		Dictionary<string, string> t = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (s.HasFormContentType) {
			IFormCollection form = await s.ReadFormAsync();
			foreach (KeyValuePair<string, StringValues> pair in form) {
				// Keys match case-insensitively, and for a repeated key the last value wins.
				t[pair.Key] = LastValue(pair.Value);
			}
		} else {
			using (StreamReader reader = new StreamReader(s.Body, Encoding.UTF8)) {
				string body = await reader.ReadToEndAsync();
				bool parsed = false;
				try {
					using (JsonDocument document = JsonDocument.Parse(body)) {
						if (document.RootElement.ValueKind == JsonValueKind.Object) {
							foreach (JsonProperty property in document.RootElement.EnumerateObject()) {
								// Non-string JSON values keep their raw text, so 44100 becomes
								// "44100" and true becomes "true", which the rate and switch
								// checks then read as strings.
								t[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
							}
							parsed = true;
						}
					}
				} catch (JsonException) {
				}
				// A body that is not a JSON object, such as an array, a scalar or invalid JSON, is
				// read as key=value pairs split at the first '='.
				if (!parsed && body.Length > 0) {
					foreach (string part in body.Split('&')) {
						string[] pair = part.Split('=', 2);
						if (pair[0].Length > 0) {
							t[Decode(pair[0])] = pair.Length > 1 ? Decode(pair[1]) : StringTable.GetString10();
						}
					}
				}
			}
		}
		return Build(t.GetValueOrDefault(StringTable.GetString108()), t);
	}
	private static Dictionary<string, string> ToDictionary(IQueryCollection s) {
		Dictionary<string, string> t = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (KeyValuePair<string, StringValues> pair in s) {
			t[pair.Key] = LastValue(pair.Value);
		}
		return t;
	}
	private static string LastValue(StringValues s) {
		if (s.Count <= 0) {
			return StringTable.GetString10();
		}
		return s[s.Count - 1];
	}
	private static string FirstNonEmpty(Dictionary<string, string> s, params string[] keys) {
		foreach (string key in keys) {
			if (s.TryGetValue(key, out string value) && value.Length > 0) {
				return value;
			}
		}
		return null;
	}
	private static SpeechRequest Build(string text, Dictionary<string, string> s) {
		string language = (s.GetValueOrDefault(StringTable.GetString109()) ?? StringTable.GetString10()).Trim();
		string format = (s.GetValueOrDefault(StringTable.GetString110()) ?? StringTable.GetString10()).Trim();
		string rate = (s.GetValueOrDefault(StringTable.GetString111()) ?? StringTable.GetString10()).Trim();
		// Only an exact match with an allowed entry is parsed; any other rate falls back to 48000.
		int sampleRate = AllowedSampleRates.Contains(rate) ? int.Parse(rate) : 48000;
		// Blank language or format becomes null. Dither needs an exact, case-sensitive, untrimmed
		// match.
		return new SpeechRequest(text, language.Length > 0 ? language : null, format.Length > 0 ? format : null, sampleRate, ReadBool(s, StringTable.GetString112(), true), ReadBool(s, StringTable.GetString113(), false), s.GetValueOrDefault(StringTable.GetString75()) == StringTable.GetString114(), ReadTrim(s));
	}
	private static bool ReadTrim(Dictionary<string, string> s) {
		return (s.GetValueOrDefault(StringTable.GetString115()) ?? StringTable.GetString10()).Trim().Equals(StringTable.GetString116(), StringComparison.OrdinalIgnoreCase);
	}
	private static bool ReadBool(Dictionary<string, string> s, string key, bool defaultValue) {
		string value = (s.GetValueOrDefault(key) ?? StringTable.GetString10()).Trim().ToLowerInvariant();
		if (value.Length == 0) {
			return defaultValue;
		}
		// Any non-empty value other than these four counts as true, so "maybe" reads as true.
		bool isFalse = value == StringTable.GetString117() || value == StringTable.GetString118() || value == StringTable.GetString119() || value == StringTable.GetString120();
		return !isFalse;
	}
	private static string Decode(string s) {
		// '+' becomes a space before unescaping, so an encoded "%2B" still decodes to '+'.
		return Uri.UnescapeDataString(s.Replace('+', ' '));
	}
	private static readonly string[] AllowedSampleRates = new string[] { StringTable.GetString121(), StringTable.GetString122(), StringTable.GetString123() };
}
