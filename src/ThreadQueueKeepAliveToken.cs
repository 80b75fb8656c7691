/*
 * Serializable class with no members; an instance carries no data beyond its type.
 */
using System;

namespace DentalHelperLib
{
    [Serializable]
    public class ThreadQueueKeepAliveToken
    {
    }
}
