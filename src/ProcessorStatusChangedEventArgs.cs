/*
 * Carries whether accept and reject are enabled and whether the processor terminated, as three
 * fields set by the constructor.
 */
using System;

namespace DentalHelperLib;
public class ProcessorStatusChangedEventArgs : EventArgs
{
	public bool AcceptEnabled;
	public bool RejectEnabled;
	public bool Terminated;

	public ProcessorStatusChangedEventArgs(bool IsAcceptEnabled, bool IsRejectEnabled, bool IsTerminated)
	{
		AcceptEnabled = IsAcceptEnabled;
		RejectEnabled = IsRejectEnabled;
		Terminated = IsTerminated;
	}
}
