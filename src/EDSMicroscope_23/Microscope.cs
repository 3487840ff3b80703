/*
 * Connects to instrument objects at construction and serves the EDS source, the active context and
 * a lazily created spectrum source to remoting clients under one lock. It also holds four CCD
 * image data sources that can be paused. A handler on the manager signals an AutoResetEvent
 * whenever the active context changes, and ForceNewContext waits on that event after resetting the
 * EDS source. Every public entry point except PauseCcdCamera takes _mutex and checks the disposed
 * flag first, and Dispose unsubscribes the event and releases both adapters once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.ComAdapters;
using EdsMicroscopeInterfaces;
using Fei.XT.Instrument.gen;

namespace EdsMicroscope_23
{
    public partial class Microscope : MarshalByRefObject, IMicroscope, IDisposable
    {
        #region Interfaces

        [SecurityPermission(SecurityAction.Demand,
            Flags = SecurityPermissionFlag.Execution | SecurityPermissionFlag.ControlPolicy)]
        public override object InitializeLifetimeService()
        {
            var initLeaseLifetimeService = (ILease)base.InitializeLifetimeService();
            if (initLeaseLifetimeService != null && initLeaseLifetimeService.CurrentState == LeaseState.Initial)
            {
                // A zero initial lease time gives this remoting object an infinite lifetime, so
                // lease expiry never collects it.
                initLeaseLifetimeService.InitialLeaseTime = TimeSpan.Zero;
            }

            return initLeaseLifetimeService;
        }

        #endregion

        #region Members

        private const int CcdCameraIrShutdownDelayMs = 200;
        private readonly object _mutex = new object();
        private readonly Lazy<ISpectrumSource> _spectrumSource;
        private readonly AutoResetEvent _newContextHandle = new AutoResetEvent(false);

        private ComAdapter<CoColorSemManager> _colorSemManager;
        private ComAdapter<CoColorSemEdsSource> _edsSource;     
        private List<IImageDataSource> _ccdDataSources;

        private bool _disposed;
        #endregion

        //XT-29256
        //We only halt the CCD here.
        //We don't stop the CCD if we are already stopped - that creates a security warning from CCD.
        public void PauseCcdCamera()
        {
            // Set when any source was acquiring. If two of the four were, both are stopped and the
            // thread sleeps once for 200 ms, while an all-idle or all-null list returns with no
            // delay.
            var ccdWasOn = false;

            _ccdDataSources.ForEach(dataSource =>
            {
                if (dataSource != null && dataSource.State == enDataSourceState.Acquiring)
                {
                    dataSource.Stop();
                    ccdWasOn = true;
                }
            }
            );

            if (ccdWasOn)
            {
                Thread.Sleep(CcdCameraIrShutdownDelayMs);
            }
        }

        #region Constructors

        public Microscope()
        {
            ConnectInstrument();

            // The spectrum source is built on the first GetSpectrumSource call and then cached.
            // With this Lazy constructor, a factory exception is cached too and rethrown on later
            // calls.
            _spectrumSource = new Lazy<ISpectrumSource>(CreateSpectrumSource);
        }
        #endregion

        #region IDisposable Interface

        public void Dispose()
        {
            lock (_mutex)
            {
                // Repeated calls return here, so Dispose is idempotent.
                if (_disposed) return;

                // The handler is detached while the adapter is still live, before it is disposed.
                _colorSemManager.Call(ReleaseColorSemManager);
                _colorSemManager.Dispose();

                _edsSource.Dispose();

                _disposed = true;
            }
        }

        #endregion

        #region IMicroscope Interface
        public void EnableEdsSource()
        {
            lock (_mutex)
            {
                EnsureValidUnsafe();
                _edsSource.Call(source => source.Enabled = true);
            }
        }

        public void ForceNewContext()
        {
            // The waits run on a thread-pool thread while the caller blocks on the result.
            // GetResult rethrows any exception unwrapped, including ObjectDisposedException.
            Task.Run(() =>
            {
                lock (_mutex)
                {
                    EnsureValidUnsafe();
                    // If no valid context exists yet, this first waits for the change event that
                    // brings one in.
                    if (!_colorSemManager.Call(manager => manager.GetActiveContext().IsValid()))
                        _newContextHandle.WaitOne();

                    // Clears a signal left by an earlier context change, so the next wait ends
                    // only on a change that follows the EDS source reset.
                    _newContextHandle.Reset();
                    _edsSource.Call(source => source.Reset());
                    // The lock stays held across the waits, so other locked calls block until the
                    // new context arrives.
                    _newContextHandle.WaitOne();
                }
            }).GetAwaiter().GetResult();
        }

        public IContext GetActiveContext()
        {
            lock (_mutex)
            {
                EnsureValidUnsafe();

                // Each call wraps the current active context in a new Context, and disposing that
                // Context stops its lease renewal.
                return _colorSemManager.Call(manager => new Context(manager.GetActiveContext()));
            }
        }

        public ISpectrumSource GetSpectrumSource()
        {
            lock (_mutex)
            {
                EnsureValidUnsafe();

                return _spectrumSource.Value;
            }
        }

        #endregion

        #region DeviceEvents

        private void ColorSemManager_ActiveContextChanged()
        {
            _newContextHandle.Set();
        }

        #endregion

        #region Helpers

        private ISpectrumSource CreateSpectrumSource()
        {
            lock (_mutex)
            {
                // Runs inside GetSpectrumSource's lock through Lazy; Monitor is reentrant, so
                // taking _mutex again on the same thread does not block.
                EnsureValidUnsafe();

                return _edsSource.Call(source => new SpectrumSource(source));
            }
        }

        private void ReleaseColorSemManager(CoColorSemManager manager)
        {
            manager.ActiveContextChanged -= ColorSemManager_ActiveContextChanged;
        }

        /// <summary>
        /// Callers must already hold _mutex, and every caller here takes it first.
        /// </summary>
        private void EnsureValidUnsafe()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name + " was already disposed.");
            }
        }

        private void ConnectInstrument()
        {
            _colorSemManager = OM.InitiateConnection(om => (CoColorSemManager)om.GetObject("Instrument.AnalyticalData.ColorSEM.ColorSemManager"));
            _colorSemManager.Call(manager => manager.ActiveContextChanged += ColorSemManager_ActiveContextChanged);
            _edsSource = OM.InitiateConnection(om => (CoColorSemEdsSource)om.GetObject("Instrument.AnalyticalData.ColorSEM.ColorSemEdsSource"));
            //XT-29256
            _ccdDataSources = OM.InitiateConnection(om => new List<IImageDataSource> {
                (IImageDataSource)om.GetObject(OMPathLiterals.Instrument.DataSources.DataSource9.ToString()),
                (IImageDataSource)om.GetObject(OMPathLiterals.Instrument.DataSources.DataSource10.ToString()),
                (IImageDataSource)om.GetObject(OMPathLiterals.Instrument.DataSources.DataSource11.ToString()),
                (IImageDataSource)om.GetObject(OMPathLiterals.Instrument.DataSources.DataSource12.ToString())});
        }

        #endregion
    }
}
