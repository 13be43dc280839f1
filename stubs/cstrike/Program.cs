// Stands in for Counter-Strike 1.6's hl.exe: prints its arguments and appends them to hl.log in its folder.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        var line = string.Join(" ", args);
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hl.log"), $"{DateTime.Now:s} {line}\n");
    }
}
