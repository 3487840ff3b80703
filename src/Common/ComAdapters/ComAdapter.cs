/*
 * Wraps one COM object so that every call first passes a check, which throws
 * ObjectDisposedException once the wrapper has been disposed. Dispose releases the runtime
 * callable wrapper only when the object really is a COM object, so a plain .NET object is just
 * dropped. Calling Dispose again does nothing more.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.ComAdapters
{
    public class ComAdapter<T> : IDisposable where T : class
    {
        #region Fields

        private T _comObject;

        #endregion

        #region Constructors

        public ComAdapter(T comObject)
        {
            _comObject = comObject;
        }

        /// <summary>
        /// Lets a bare T be used where a ComAdapter&lt;T&gt; is expected, and converting null gives
        /// an adapter whose calls throw ObjectDisposedException.
        /// </summary>
        public static implicit operator ComAdapter<T>(T comObject)
        {
            return new ComAdapter<T>(comObject);
        }

        #endregion

        #region Calls

        public void Call(Action<T> action)
        {
            action(GetComObject());
        }

        public TResult Call<TResult>(Func<T, TResult> func)
        {
            return func(GetComObject());
        }

        /// <summary>
        /// Catches every exception, ObjectDisposedException included, so a call on a disposed
        /// adapter silently does nothing.
        /// </summary>
        public void TryCall(Action<T> action)
        {
            try
            {
                Call(action);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            if (_comObject != null && Marshal.IsComObject(_comObject))
            {
                Marshal.ReleaseComObject(_comObject);
            }

            _comObject = null;
        }

        #endregion

        #region Helpers

        private T GetComObject()
        {
            if (_comObject == null)
            {
                throw new ObjectDisposedException(GetType().Name + " was already disposed.");
            }

            return _comObject;
        }

        #endregion
    }
}
