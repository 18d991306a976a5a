/*
 * Reads the hardware fingerprint once and times that read. It then overwrites hwid.txt in the user
 * directory with a version header, HardwareId.Details, the board and disk values and the elapsed
 * time, and logs the same lines. Exit code 1 means the fingerprint is empty.
 */
using SelbeVel.Core;
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace SelbeVel.Self;

/// <summary>
/// Режим самодиагностики: --hwid печатает в файл то, по чему делается отпечаток, ничего не открывая.
/// </summary>
public static class HwidService
{
    public static int Run()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var h = HardwareId.Current;
        var took = sw.ElapsedMilliseconds;

        var lines = new List<string>
        {
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} SelbeVel {Updater.VersionText}"
        };
        lines.AddRange(HardwareId.Details);
        // Empty values are written as "нет", so the field still appears in the file.
        lines.Add("плата: " + (h.Board.Length > 0 ? h.Board : "нет"));
        lines.Add("диск:  " + (h.Disk.Length > 0 ? h.Disk : "нет"));
        lines.Add($"прочитано за {took} мс");

        var file = Path.Combine(Paths.UserDir(), "hwid.txt");
        File.WriteAllLines(file, lines);
        foreach (var l in lines) Log.Write("Отпечаток: " + l);
        return h.IsEmpty ? 1 : 0;
    }
}
