/*
 * Event signature that carries a reason keyword for a possible imminent close.
 */
using System;

namespace DentalHelperLib;

public delegate void ClosingSoftwareMayHappenSoonDueToSelectNextStepEventHandler(
    object sender, string ReasonKeyword, EventArgs args);
