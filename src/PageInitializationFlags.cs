/*
 * Bit flags for page setup; None and Default both equal zero.
 */
using System;

namespace DentalHelperLib;

[Flags]
public enum PageInitializationFlags
{
    None = 0,
    Default = 0,
    AllPagesEnabled = (1 << 0),
    DoNotActivateDefaultPage =  (1<<1),
}
