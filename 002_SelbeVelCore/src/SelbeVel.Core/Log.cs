using System.Text;

namespace SelbeVel.Core;

/// <summary>
/// Лог — файл logs/<name>-<ts>.log плюс подписчики события Line.
/// </summary>
public static class Log
{
	private static readonly object Gate = new();
	private static StreamWriter? _file;

	public static string? FilePath { get; private set; }

	public static string Open(string name)
	{
		var path = Path.Combine(Paths.UserDir("logs"), $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
		lock (Gate)
		{
			_file?.Dispose();
			// The file is opened in append mode, so two Opens within the same second share one
			// file. AutoFlush writes out each line immediately.
			_file = new(path, true, new UTF8Encoding(false)) { AutoFlush = true };
			FilePath = path;
		}
		return path;
	}

	/// <summary>Возвращает уже отформатированную строку (с меткой времени).</summary>
	public static string Write(string text)
	{
		// The timestamp is taken outside the lock, so parallel lines may land slightly out of
		// order.
		var line = $"[{DateTime.Now:HH:mm:ss}] {text}";
		lock (Gate)
		{
			try { _file?.WriteLine(line); }
			catch (Exception e) when (e is IOException or ObjectDisposedException) { }
		}
		// Один плохой подписчик не глушит остальных и не обрушивает вызывателя.
		foreach (var d in Line?.GetInvocationList() ?? [])
			try { ((Action<string>)d)(line); } catch (Exception) { }
		return line;
	}

	public static event Action<string>? Line;
}
