/*
 * Prints what a measurement or HD query file holds, as a command-line tool. The file name's
 * extension picks the route: .hdq files go through QualeliaHDReader, anything else through
 * QualeliaFileReader. Both routes end in PrintChannel, which reads up to five samples per channel.
 * Any exception is reported as one message with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using qualelia.nordaVo;

// Prints a measurement file (.dat) with its modules, channels and first samples, or what an HD
// query file (.hdq) gives.
// Usage: dotnet run --project example -- <file.dat|file.hdq> [password]
class Program
{
    static int Main(string[] args)
    {
        // Invariant culture is set for the whole process, so doubles print with a '.' decimal
        // point, whatever the machine's regional settings.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Exit codes are 2 for missing arguments, 1 for any thrown error and 0 for success.
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: example <file.dat|file.hdq> [password]");
            return 2;
        }
        // A missing second argument leaves the password null; PrintHd turns null into an empty
        // string.
        string password = args.Length > 1 ? args[1] : null;
        try
        {
            // The check ignores case, so "X.HDQ" also takes the HD route; every other name is read
            // as a .dat file.
            if (args[0].EndsWith(".hdq", StringComparison.OrdinalIgnoreCase))
                PrintHd(args[0], password);
            else
                PrintFile(args[0], password);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    static void PrintFile(string fileName, string password)
    {
        using (QualeliaFileReader reader = new QualeliaFileReader())
        {
            reader.Open(fileName, password);
            Console.WriteLine("StartTime: " + reader.StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            Console.WriteLine("EndTime:   " + reader.EndTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            foreach (KeyValuePair<string, string> field in reader.InfoFields)
                Console.WriteLine("  " + field.Key + " = " + field.Value);
            // Modules.Values reads the reader's live module list, so a new module reader is built
            // for every module printed.
            foreach (QualeliaModuleReader module in reader.Modules.Values)
            {
                Console.WriteLine("Module " + module.ModuleNumber + ": " + module.Name + " (icon " + module.IconIndex + ")");
                foreach (QualeliaChannelReader channel in module.Channels)
                    PrintChannel(channel);
            }
            // Close runs here and again when the using block disposes the reader.
            reader.Close();
        }
    }

    static void PrintChannel(QualeliaChannelReader channel)
    {
        Console.WriteLine("  Channel " + channel.GetID() + " " + channel.Name + " [" + channel.Unit + "] " + channel.ChannelType);
        double[] timestamps;
        // Text comes before NonEquidistant on purpose: a text channel also counts as
        // non-equidistant, but only the string[] overload of QueryNEData serves it.
        if (channel.Text)
        {
            string[] texts;
            channel.QueryNEData(out timestamps, out texts);
            // Math.Min caps the output at five samples and keeps channels with fewer samples from
            // running past the array.
            for (int i = 0; i < Math.Min(5, texts.Length); ++i)
                Console.WriteLine("    t=" + timestamps[i] + " s: " + texts[i]);
        }
        else if (channel.NonEquidistant)
        {
            object data;
            channel.QueryNEData(out timestamps, out data);
            Array values = (Array)data;
            for (int i = 0; i < Math.Min(5, values.Length); ++i)
                Console.WriteLine("    t=" + timestamps[i] + " s: " + values.GetValue(i));
        }
        else
        {
            float timeBase, xOffset;
            object data;
            channel.QueryTimeBasedData(out timeBase, out xOffset, out data);
            List<string> values = new List<string>();
            foreach (object value in (Array)data)
                values.Add(value.ToString());
            // GetRange with the same cap prints at most five values; an empty channel prints
            // nothing after the colon.
            Console.WriteLine("    time base " + timeBase + " s, offset " + xOffset + " s: " + string.Join(" ", values.GetRange(0, Math.Min(5, values.Count))));
        }
    }

    static void PrintHd(string hdqFileName, string password)
    {
        using (QualeliaHDReader reader = new QualeliaHDReader())
        {
            // A null password is passed on as an empty string.
            reader.Open(hdqFileName, "", password ?? "");
            foreach (QualeliaChannelReader channel in reader.Channels)
                PrintChannel(channel);
        }
    }
}
