/*
 * Reads a context file path, an output count rate and optional channel counts from the command
 * line and writes them into the in-memory server objects. It then drives one Microscope through
 * its steps and prints what the server reports after each one: enabling EDS, reading and resetting
 * the spectrum, saving the active context, forcing a new context and pausing the CCD camera. The
 * server keeps its instrument dictionary in a static field, so the objects looked up here are the
 * same ones any other CoObjectModel returns.
 */
using System;
using System.Linq;
using EdsMicroscope_23;
using Fei.XT.Instrument.gen;

namespace Example
{
    // Plays the EDS program: the xT server stand-in gets the detector's and camera's inputs,
    // then every job runs through Microscope.
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both the context path and the count rate are required, but channel counts may be
            // left out, which gives the source no channels at all.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example <context file> <count rate> [<channel count> ...]");
                // Exit code 1 means the arguments were wrong, and 0 is returned after a full run.
                return 1;
            }

            var server = new CoObjectModel();
            var edsSource = (CoColorSemEdsSource)server.GetObject("Instrument.AnalyticalData.ColorSEM.ColorSemEdsSource");
            var ccd = (CoImageDataSource)server.GetObject(OMPathLiterals.Instrument.DataSources.DataSource9);
            // uint.Parse throws on negative, non-numeric or too-large text, and nothing here
            // catches it, so the program ends.
            edsSource.OutputCount = uint.Parse(args[1]);
            // Every argument after the rate becomes one channel, so "ctx.txt 1500 3 5" gives
            // OutputCount 1500 and Channels {3, 5}.
            edsSource.Channels = args.Skip(2).Select(uint.Parse).ToArray();
            // Setting DataSource9 to acquiring gives PauseCcdCamera a source to stop, and the
            // state printed at the end shows whether it did.
            ccd.State = enDataSourceState.Acquiring;

            using (var microscope = new Microscope())
            {
                microscope.EnableEdsSource();
                Console.WriteLine("EDS source enabled: " + edsSource.Enabled);

                var spectrumSource = microscope.GetSpectrumSource();
                var data = spectrumSource.AcquiredData;
                Console.WriteLine("TotalCounts: " + data.TotalCounts);
                Console.WriteLine("CountRate: " + data.CountRate);
                // The reset runs before GetActiveContext, so the context saved below is the one
                // that is active after it.
                spectrumSource.Reset();
                Console.WriteLine("TotalCounts after reset: " + spectrumSource.AcquiredData.TotalCounts);

                var context = (Context)microscope.GetActiveContext();
                Console.WriteLine("Context valid: " + context.IsValid);
                context.Save(args[0], null);
                Console.WriteLine("Context saved: " + args[0]);

                microscope.ForceNewContext();
                var newContext = (Context)microscope.GetActiveContext();
                // This is printed after ForceNewContext, so the old context's validity shows
                // whether forcing a new one ended it.
                Console.WriteLine("Old context valid: " + context.IsValid);
                Console.WriteLine("New context valid: " + newContext.IsValid);

                microscope.PauseCcdCamera();
                Console.WriteLine("DataSource9: " + ccd.State);

                // Both contexts are disposed before the Microscope's using block ends.
                context.Dispose();
                newContext.Dispose();
            }

            return 0;
        }
    }
}
