namespace DentalHelperLib;

using System;

/// <summary>
/// Exception that gets thrown when anything went wrong when saving the scene file.
/// </summary>
[Serializable()]
public class SceneFileNotCorrectlySavedException : Exception
{
	public SceneFileNotCorrectlySavedException(String message) : base(message)
	{
	}

	/// <summary>
	/// Wraps the underlying save failure so it stays available as InnerException.
	/// </summary>
	public SceneFileNotCorrectlySavedException(String message, Exception e) : base(message, e)
	{
	}
}
