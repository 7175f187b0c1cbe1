using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VellaVia;

/// <summary>
/// What the app and the playback engine share: the pipe's name, the engine's process-id
/// file, and the line-per-message JSON wire format.
/// </summary>
public static class EngineLink
	{
	public const string EngineSwitch = "--engine";
	public const int ProtocolVersion = 1;
	public const System.IO.Pipes.PipeOptions PipeOptions = System.IO.Pipes.PipeOptions.Asynchronous;

	/// <summary>One pipe per signed-in user.</summary>
	public static string PipeName
		{
		get
			{
			// Only letters and digits are kept, so the name works for both the pipe and the file.
			// "a.b-c" gives "VellaVia-Engine-abc", and an empty result becomes "user".
			string user = new string((Environment.UserName ?? "user").Where(char.IsLetterOrDigit).ToArray());
			return "VellaVia-Engine-" + (user.Length == 0 ? "user" : user);
			}
		}

	/// <summary>
	/// Named after the pipe, so there is one per user as well.
	/// </summary>
	public static string PidFile => Path.Combine(Path.GetTempPath(), PipeName + ".pid");

	/// <summary>The recorded engine's process id, or 0 when none is recorded.</summary>
	public static int EnginePid()
		{
		try
			{
			// A missing, unreadable or non-numeric file all read as 0.
			return File.Exists(PidFile) && int.TryParse(File.ReadAllText(PidFile).Trim(), out int pid) ? pid : 0;
			}
		catch { return 0; }
		}

	/// <summary>The engine's own executable beside the app's, or the app itself when there is none.</summary>
	public static string EngineExe(string appExe)
		{
		try
			{
			string exe = Path.Combine(Path.GetDirectoryName(appExe) ?? "",
				OperatingSystem.IsWindows() ? "VellaViaEngine.exe" : "VellaVia Audio Engine");
			if (File.Exists(exe)) return exe;
			}
		catch { }
		// Any path failure also falls back to the app itself.
		return appExe;
		}

	public static byte[] Encode(JsonObject msg)
		=> Encoding.UTF8.GetBytes(msg.ToJsonString() + "\n");

	public static void WriteMessage(Stream stream, JsonObject msg, object writeLock)
		{
		byte[] bytes = Encode(msg);
		// Write and flush under one lock, so concurrent senders never interleave.
		lock (writeLock)
			{
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
			}
		}

	/// <summary>Reads one message per line until the stream ends.</summary>
	public static void ReadMessages(Stream stream, Action<JsonElement> handle)
		{
		// No BOM and no encoding detection. The stream is left open for its owner to dispose.
		var reader = new StreamReader(stream, new UTF8Encoding(false), false, 65536, leaveOpen: true);
		string? line;
		while ((line = reader.ReadLine()) != null)
			{
			if (line.Length == 0) continue;
			try
				{
				using var doc = JsonDocument.Parse(line);
				// Cloned because the handler runs later on the loop, after this document is
				// disposed.
				handle(doc.RootElement.Clone());
				}
			catch (Exception ex) { Log.Warn("Playback engine: a message couldn't be read.", ex); }
			}
		}

	public static string Str(JsonElement e, string name)
		{
		// A value of the wrong kind reads the same as a missing one.
		if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return "";
		return value.GetString() ?? "";
		}

	public static double Num(JsonElement e, string name, double fallback = 0)
		{
		if (!e.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number) return fallback;
		return value.GetDouble();
		}

	public static bool Bool(JsonElement e, string name)
		=> e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
	}
