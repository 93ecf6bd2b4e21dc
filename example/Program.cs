/*
 * Validates a key against licence text, scans for sensors, then selects all of them, configures
 * and starts streaming. For the given number of seconds it polls the data queue every 100 ms and
 * totals the samples per channel ID. It then stops and prints the totals and the pipeline state.
 * The exit code is 2 for missing arguments, 1 for a refused validation, no sensors or no samples,
 * and 0 otherwise.
 */
using System;
using System.Linq;
using System.Threading;
using Aero;

// Does what a Python script would do with AeroPy, in the order its class comment gives.
// Usage: dotnet run --project example -- KEY LICENCE_FILE [SECONDS]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: KEY LICENCE_FILE [SECONDS]");
            return 2;
        }
        // The optional third argument is parsed with int.Parse, which throws on non-numeric text;
        // without it the run lasts 3 seconds.
        var seconds = args.Length > 2 ? int.Parse(args[2]) : 3;
        var aero = new AeroPy();
        try
        {
            aero.ValidateBase(args[0], System.IO.File.ReadAllText(args[1]));
        }
        catch (Exception e)
        {
            Console.WriteLine("ValidateBase refused: " + e.Message);
            return 1;
        }

        // The null-conditional lets a null task from ScanSensors pass without waiting.
        aero.ScanSensors()?.Wait();
        var names = aero.GetSensorNames();
        Console.WriteLine("Sensors found: " + names.Length);
        foreach (var name in names)
        {
            Console.WriteLine("  " + name);
        }
        if (names.Length == 0)
        {
            return 1;
        }

        aero.SelectAllSensors();
        aero.Configure();
        aero.Start();
        var counts = new System.Collections.Generic.Dictionary<Guid, int>();
        var end = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < end)
        {
            if (aero.CheckDataQueue())
            {
                foreach (var channel in aero.PollData())
                {
                    // A channel not seen before starts at 0, so polls returning 10 and then 12
                    // samples for one channel total 22.
                    counts[channel.Key] = (counts.TryGetValue(channel.Key, out var n) ? n : 0) + channel.Value.Count;
                }
            }
            Thread.Sleep(100);
        }
        aero.Stop();
        foreach (var channel in counts)
        {
            Console.WriteLine("Channel " + channel.Key + ": " + channel.Value + " samples");
        }
        Console.WriteLine("State after Stop: " + aero.GetPipelineState());
        // Success needs at least one sample on any channel.
        return counts.Values.Sum() > 0 ? 0 : 1;
    }
}
