/*
 * Wraps a COM context object for remoting clients and exposes its validity check and save call
 * through a ComAdapter. A private sponsor keeps the remoting lease alive until Dispose tells it to
 * stop. After that the lease can expire and the object can be collected, and Dispose then releases
 * the adapter.
 */
using System;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;
using Common.ComAdapters;
using EdsMicroscopeInterfaces;
using Fei.XT.Instrument.gen;

namespace EdsMicroscope_23
{
    public class Context : MarshalByRefObject, IContext, IDisposable
    {
        [SecurityPermission(SecurityAction.Demand,
            Flags = SecurityPermissionFlag.Execution | SecurityPermissionFlag.ControlPolicy)]
        public override object InitializeLifetimeService()
        {
            var initLeaseLifetimeService = (ILease)base.InitializeLifetimeService();

            // Lease settings can only be changed while the lease is in its initial state, so they
            // are set once here. The lease starts at four minutes, each call extends it to at
            // least two minutes, and the sponsor gets three minutes to answer.
            if (initLeaseLifetimeService.CurrentState == LeaseState.Initial)
            {
                initLeaseLifetimeService.InitialLeaseTime = TimeSpan.FromMinutes(4);
                initLeaseLifetimeService.SponsorshipTimeout = TimeSpan.FromMinutes(3);
                initLeaseLifetimeService.RenewOnCallTime = TimeSpan.FromMinutes(2);
                initLeaseLifetimeService.Register(_sponsor);
            }

            return initLeaseLifetimeService;
        }

        private class ContextSponsor : ISponsor
        {
            private bool _shouldRenew = true;

            public TimeSpan Renewal(ILease lease)
            {
                // Returning TimeSpan.Zero declines renewal and lets the lease lapse.
                return _shouldRenew ? TimeSpan.FromMinutes(2) : TimeSpan.Zero;
            }

            public void StopRenewing()
            {
                _shouldRenew = false;
            }
        }
        #region Fields

        private readonly ComAdapter<IColorSemContext> _context;
        private readonly ContextSponsor _sponsor = new ContextSponsor();

        #endregion

        #region Constructors
        public Context(IColorSemContext context)
        {
            _context = new ComAdapter<IColorSemContext>(context);
        }

        #endregion

        #region IDisposable
        public void Dispose()
        {
            // The sponsor is stopped first, so no further renewal happens once the COM object is
            // released.
            _sponsor.StopRenewing();
            _context.Dispose();
        }
        #endregion

        #region IContext methods
        public bool IsValid => GetIsValid();

        public void Save(string path, object promise)
        {
            _context.Call(context =>
            {
                context.SaveToDisk(path, promise);
            });
        }
        #endregion

        #region GetMethods

        private bool GetIsValid()
        {
            // Stays false unless the callback runs and assigns it, so a context that cannot be
            // queried reports as invalid.
            var isValid = false;

            _context.TryCall(context =>
            {
                isValid = context.IsValid();
            });

            return isValid;
        }

        #endregion
    }
}
