/*
 * Event handler signature for root menu events with RootMenuEventArgs.
 */
using System.Windows;

namespace DentalHelperLib;

public delegate void RootMenuEventHandler(object sender, RootMenuEventArgs e);
