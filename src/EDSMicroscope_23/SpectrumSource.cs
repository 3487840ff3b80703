/*
 * Exposes a remoted view of one EDS source. Each read of AcquiredData fetches a fresh
 * point-and-shoot spectrum, totals it and pairs it with the output count rate, while Reset
 * forwards to the source. A zero initial lease keeps it alive for as long as the process runs.
 */
using System;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using EdsMicroscopeInterfaces;
using Fei.XT.Instrument.gen;

namespace EdsMicroscope_23
{
    public class SpectrumSource : MarshalByRefObject, ISpectrumSource
    {
        #region Interfaces

        public override object InitializeLifetimeService()
        {
            var initLeaseLifetimeService = (ILease)base.InitializeLifetimeService();
            if (initLeaseLifetimeService != null && initLeaseLifetimeService.CurrentState == LeaseState.Initial)
            {
                initLeaseLifetimeService.InitialLeaseTime = TimeSpan.Zero;
            }

            return initLeaseLifetimeService;
        }

        #endregion
        #region Fields

        private readonly IColorSemEdsSource _edsSourceReference;

        #endregion

        #region Constructors

        public SpectrumSource(IColorSemEdsSource edsSourceReference)
        { 
            _edsSourceReference = edsSourceReference;
        }

        #endregion

        #region ISpectrumSource Interface

        public IAcquiredData AcquiredData => GetAcquiredData();

        public void Reset()
        {
            _edsSourceReference.Reset();
        }

        #endregion

        #region GetMethods

        private AcquiredData GetAcquiredData()
        {
            // Each channel is widened to long before summing so large totals do not overflow; for
            // example, channels 3, 5 and 7 give 15.
            var totalCounts = _edsSourceReference.GetSpectrum(enScanMode.PointAndShoot, out var metaData).Sum(i => (long)i);
            // The rate comes from the metadata returned with the same spectrum.
            var countRate = metaData.Statistics.Rate.OutputCount;

            return new AcquiredData(totalCounts, countRate);
        }

        #endregion
    }
}
