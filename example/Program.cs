// Runs a host script: Example [SCRIPT] [--config FOLDER]; without a script, reads standard input.
using System.Collections.Generic;
using System.IO;

public static class Program
{
    public static int Main(string[] args)
    {
        string script = null, config = Path.Combine("BepInEx", "config");
        for (int i = 0; i < args.Length; i++)
        {
            // --config takes the next argument as the config folder; any other argument is the
            // script, and the last one given wins.
            if (args[i] == "--config") config = args[++i];
            else script = args[i];
        }
        IEnumerable<string> lines = script != null ? File.ReadAllLines(script) : ReadInput();
        Host.Start(config);
        foreach (string line in lines) Host.Exec(line);
        // quit always runs after the lines, so the patch count is printed even when the script has
        // no quit.
        Host.Exec("quit");
        return 0;
    }

    private static IEnumerable<string> ReadInput()
    {
        string line;
        while ((line = System.Console.ReadLine()) != null) yield return line;
    }
}
