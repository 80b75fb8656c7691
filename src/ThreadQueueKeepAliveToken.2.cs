/*
 * Serializable class holding no state, built only through its parameterless constructor.
 */
using DentalData;
using System;

namespace DentalHelperLib
{
    [Serializable]
    public class ThreadQueueKeepAliveToken
    {
        public ThreadQueueKeepAliveToken()
        {

        }
    }
}
