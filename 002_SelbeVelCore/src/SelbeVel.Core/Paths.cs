namespace SelbeVel.Core;

/// <summary>Папки программы: данные пользователя и данные, поставляемые с программой.</summary>
public static class Paths
{
    /// <summary>Папка пользователя SelbeVel в LocalApplicationData (и её подпапка); создаётся при обращении.
    /// Рядом с ней лежит прежняя папка M-Sys.</summary>
    public static string UserDir(string? sub = null)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "SelbeVel");
        if (sub != null) dir = Path.Combine(dir, sub);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>data/ рядом с программой.</summary>
    public static string DataDir => Path.Combine(AppContext.BaseDirectory, "data");
}
