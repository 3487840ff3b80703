/*
 * Hands a fresh CoObjectModel to connect and returns connect's result.
 */
using System;
using Fei.XT.Instrument.gen;

namespace Common
{
    public static class OM
    {
        public static T InitiateConnection<T>(Func<IObjectModel, T> connect)
        {
            return connect(new CoObjectModel());
        }
    }
}
