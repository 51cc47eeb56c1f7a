/*
 * Builds sample Qualelia text and writes it to a new temporary .dat file through
 * QualeliaFileReader.WriteFile, passing an optional password along, then returns the path so tests
 * can read the file back.
 */
using System;
using System.IO;

namespace qualelia.nordaVo.Tests
{
    /// <summary>
    /// Writes small .dat files into a temporary folder.
    /// </summary>
    static class TestFiles
    {
        /// <summary>
        /// Two modules and five channels with integer, real, digital, non-equidistant and text
        /// data; the header line ends in \r\n, channel 1.0.2 uses dots, and text values may hold
        /// colons, as in setpoint: 190.
        /// </summary>
        internal const string Plant =
            "QUALELIA 3\r\n" +
            "starttime:2026-05-04 10:00:00.500000\n" +
            "clk:0.25\n" +
            "frames:8\n" +
            "line:press 2\n" +
            "beginmodule:1\n" +
            "name:Press\n" +
            "imageindex:12\n" +
            "beginmodule:4\n" +
            "name:Oven\n" +
            "imageindex:3\n" +
            "beginchannel:1:0:0\n" +
            "name:Force\n" +
            "unit:kN\n" +
            "$PDA_typ:Int16\n" +
            "$PDA_tbase:0.25\n" +
            "xoffset:0.5\n" +
            "data:10\ndata:-20\ndata:30\ndata:40\ndata:50\n" +
            "beginchannel:1:1:0\n" +
            "name:Speed\n" +
            "unit:m/s\n" +
            "$PDA_typ:Real\n" +
            "$PDA_tbase:0.25\n" +
            "data:1.5\ndata:2.5\n" +
            "beginchannel:1.0.2\n" +
            "name:Valve\n" +
            "$PDA_typ:Digital\n" +
            "$PDA_tbase:0.25\n" +
            "data:0\ndata:1\ndata:1\n" +
            "beginchannel:4:0:0\n" +
            "name:Temperature\n" +
            "unit:C\n" +
            "$PDA_typ:NE_Real\n" +
            "data:0.1=180.5\ndata:1.7=182.25\n" +
            "beginchannel:4:1:0\n" +
            "name:Note\n" +
            "$PDA_typ:Text\n" +
            "data:0.4=door closed\ndata:2=setpoint: 190\n";

        internal static string Write(string text, string password = null)
        {
            // Format N gives 32 hex digits without hyphens, so each call gets its own name;
            // nothing here deletes the file.
            string fileName = Path.Combine(Path.GetTempPath(), "nordaVo-" + Guid.NewGuid().ToString("N") + ".dat");
            // A null password is passed through unchanged.
            QualeliaFileReader.WriteFile(fileName, text, password);
            return fileName;
        }
    }
}
