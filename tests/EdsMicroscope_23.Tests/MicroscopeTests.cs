/*
 * Checks Microscope against the in-memory server. Each test sets the server-side inputs it relies
 * on, runs Microscope calls, then checks what the server objects or the returned wrappers report.
 * Server and EdsSource are static, and so is the server's dictionary, so every test and every
 * Microscope share one instrument whose state carries over between tests. xUnit runs the facts of
 * one class one at a time, so they never race on that state, but a test that reads an input must
 * set it first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Threading.Tasks;
using Fei.XT.Instrument.gen;
using Xunit;

namespace EdsMicroscope_23.Tests
{
    public class MicroscopeTests
    {
        private static readonly CoObjectModel Server = new CoObjectModel();
        private static readonly CoColorSemEdsSource EdsSource =
            (CoColorSemEdsSource)Server.GetObject("Instrument.AnalyticalData.ColorSEM.ColorSemEdsSource");

        /// <summary>
        /// Casts the server object found at path, and a path the server does not register throws
        /// KeyNotFoundException from the dictionary lookup.
        /// </summary>
        private static CoImageDataSource Ccd(string path)
        {
            return (CoImageDataSource)Server.GetObject(path);
        }

        [Fact]
        public void ConnectsToTheActiveContext()
        {
            using (var microscope = new Microscope())
            {
                Assert.True(microscope.GetActiveContext().IsValid);
            }
        }

        [Fact]
        public void EnableEdsSourceEnablesTheServerSource()
        {
            // This is cleared first because the shared source may already be enabled, which would
            // let the assertion pass without the call doing anything.
            EdsSource.Enabled = false;
            using (var microscope = new Microscope())
            {
                microscope.EnableEdsSource();
            }

            // The flag is checked after the using block, so it stays set on the server object even
            // once the Microscope is disposed.
            Assert.True(EdsSource.Enabled);
        }

        [Fact]
        public void AcquiredDataSumsTheChannelsAsLongAndReadsTheRate()
        {
            // uint.MaxValue plus 3 + 5 + 8 is 4294967311, which is past the uint range, so a total
            // summed in uint would wrap to 15.
            EdsSource.Channels = new[] { uint.MaxValue, 3u, 5u, 8u };
            EdsSource.OutputCount = 1500;
            using (var microscope = new Microscope())
            {
                var data = microscope.GetSpectrumSource().AcquiredData;

                Assert.Equal(uint.MaxValue + 16L, data.TotalCounts);
                Assert.Equal(1500u, data.CountRate);
                // Two calls must return the same instance rather than a fresh wrapper each time.
                Assert.Same(microscope.GetSpectrumSource(), microscope.GetSpectrumSource());
            }
        }

        [Fact]
        public void ResetClearsTheSpectrumAndEndsTheContext()
        {
            // A nonzero channel means a zero total after Reset proves the spectrum was cleared.
            EdsSource.Channels = new[] { 7u };
            using (var microscope = new Microscope())
            {
                // The context is taken before Reset, so its validity afterwards shows whether
                // Reset ended it.
                var context = microscope.GetActiveContext();
                microscope.GetSpectrumSource().Reset();

                Assert.Equal(0, microscope.GetSpectrumSource().AcquiredData.TotalCounts);
                Assert.False(context.IsValid);
            }
        }

        [Fact]
        public void ActiveContextSavesAndIsInvalidOnceDisposed()
        {
            var path = Path.GetTempFileName();
            using (var microscope = new Microscope())
            {
                var context = (Context)microscope.GetActiveContext();
                context.Save(path, null);
                // Only the prefix is checked because the stub appends the context number, which
                // grows with every new context that other tests start.
                Assert.StartsWith("ColorSEM context", File.ReadAllText(path));
                Assert.True(context.IsValid);

                context.Dispose();

                Assert.False(context.IsValid);
                Assert.Throws<ObjectDisposedException>(() => context.Save(path, null));
            }
        }

        [Fact]
        public async Task ForceNewContextReturnsOnceTheServerHasANewContext()
        {
            // There is no using block here because the microscope must outlive the awaited task,
            // and it is disposed at the end.
            var microscope = new Microscope();
            var old = microscope.GetActiveContext();
            var forced = Task.Run(() => microscope.ForceNewContext());

            // Racing the call against a 10 second delay makes a call that never returns fail the
            // test instead of hanging it.
            Assert.Same(forced, await Task.WhenAny(forced, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.False(old.IsValid);
            Assert.True(microscope.GetActiveContext().IsValid);
            microscope.Dispose();
        }

        [Fact]
        public void PauseCcdCameraStopsAcquiringSourcesAndWaitsOnlyThen()
        {
            using (var microscope = new Microscope())
            {
                // DataSource9 to 11 start as Stopped, the enum's default value, so DataSource12 is
                // the only source acquiring here.
                Ccd(OMPathLiterals.Instrument.DataSources.DataSource12).State = enDataSourceState.Acquiring;
                var watch = Stopwatch.StartNew();
                microscope.PauseCcdCamera();
                // A pause that had to stop a source takes at least 200 ms, while the second call
                // below finds nothing acquiring and must return sooner.
                Assert.True(watch.ElapsedMilliseconds >= 200);
                Assert.Equal(enDataSourceState.Stopped, Ccd(OMPathLiterals.Instrument.DataSources.DataSource12).State);

                watch.Restart();
                microscope.PauseCcdCamera();
                Assert.True(watch.ElapsedMilliseconds < 200);
            }
        }

        [Fact]
        public void LeasesKeepTheMicroscopeAndRenewTheContextUntilDisposed()
        {
            using (var microscope = new Microscope())
            {
                var spectrumSource = (SpectrumSource)microscope.GetSpectrumSource();
                // A zero InitialLeaseTime means the remoting lease never expires, so remote
                // clients keep the microscope and its spectrum source alive.
                Assert.Equal(TimeSpan.Zero, ((ILease)microscope.InitializeLifetimeService()).InitialLeaseTime);
                Assert.Equal(TimeSpan.Zero, ((ILease)spectrumSource.InitializeLifetimeService()).InitialLeaseTime);

                var context = (Context)microscope.GetActiveContext();
                var lease = (ILease)context.InitializeLifetimeService();
                // The sponsor is read from the private field _sponsor by reflection, so renaming
                // that field makes GetField return null and this line throw.
                var sponsor = (ISponsor)typeof(Context).GetField("_sponsor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
                Assert.Equal(TimeSpan.FromMinutes(4), lease.InitialLeaseTime);
                Assert.Equal(TimeSpan.FromMinutes(2), lease.RenewOnCallTime);
                // While the context lives, its sponsor renews the lease by two minutes each time
                // it is asked, and after Dispose it returns zero, which lets the lease expire.
                Assert.Equal(TimeSpan.FromMinutes(2), sponsor.Renewal(lease));

                context.Dispose();

                Assert.Equal(TimeSpan.Zero, sponsor.Renewal(lease));
            }
        }

        [Fact]
        public void CallsAfterDisposeThrowAndASecondDisposeDoesNothing()
        {
            var microscope = new Microscope();
            microscope.Dispose();
            // The second Dispose must not throw.
            microscope.Dispose();

            // After disposal, each of the four interface calls must throw ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => microscope.EnableEdsSource());
            Assert.Throws<ObjectDisposedException>(() => microscope.ForceNewContext());
            Assert.Throws<ObjectDisposedException>(() => microscope.GetActiveContext());
            Assert.Throws<ObjectDisposedException>(() => microscope.GetSpectrumSource());
        }
    }
}
