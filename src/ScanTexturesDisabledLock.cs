/*
 * Keeps a static count of live locks that disable scan textures. A lock built with a non-null jaw
 * adds one and raises the change event with true when the count leaves zero. Disposing it takes
 * one off and raises false once the count is zero or below. DiscardType serializes as its bare
 * type with no data.
 */
using System;
using DentalBaseDotNet;
using DentalData;
using System.Runtime.Serialization;

namespace DentalHelperLib
{
	[Serializable]
	public class ScanTexturesDisabledLock : IDisposable
	{
		public delegate void ScanTexturesDisabledChangedEventHandler(Jaw jaw, Scene scene, bool areScanTexturesTemporaryDisabled);
		[field: NonSerialized]
		public static event ScanTexturesDisabledChangedEventHandler? OnScanTexturesDisabledChanged;
		static InterlockedInteger _ScanTexturesDisabledLockNumber;
		public static bool ScanTexturesDisabled => _ScanTexturesDisabledLockNumber.Value > 0;
		[NonSerialized]
		bool hasLock = false;
		[NonSerialized]
		Jaw? _jaw = null; //to remember jaw on dispose
		[NonSerialized]
		Scene? _scene = null; //to remember scene on dispose
		public ScanTexturesDisabledLock(
			Jaw? jaw,
			Scene scene)
		{
			if(jaw != null)
			{
				_jaw = jaw;
				_scene = scene;
				hasLock = true;
				// Read before the increment so only the lock that takes the count from 0 to 1
				// raises the event; a second lock sees 1 and stays silent.
				var lastState = (int)_ScanTexturesDisabledLockNumber > 0;
				_ScanTexturesDisabledLockNumber = (InterlockedInteger)((int)_ScanTexturesDisabledLockNumber + 1);
				if(!lastState)  OnScanTexturesDisabledChanged?.Invoke(_jaw!, _scene, true);
			}           
		}

		public void Dispose()
		{
			if(hasLock)
			{
				// Cleared first so a repeated Dispose does not decrement the count again.
				hasLock = false;
				_ScanTexturesDisabledLockNumber = (InterlockedInteger)((int)_ScanTexturesDisabledLockNumber - 1);
				if((int)_ScanTexturesDisabledLockNumber <= 0)  OnScanTexturesDisabledChanged?.Invoke(_jaw!, _scene!, false);
			}
			_jaw = (Jaw?)null!;
			_scene = (Scene?)null!;
		}
	}

	[Serializable]
	public class DiscardType : ISerializable, IDisposable
	{
		// Implement this method to serialize data. The method is called on serialization.
		public void GetObjectData(SerializationInfo info, StreamingContext c)
		{
			// No values are added, so the serialized form carries only the type.
			info.SetType(typeof(DiscardType));
		}

		// The special constructor is used to deserialize values.
		public DiscardType(SerializationInfo info, StreamingContext context)
		{
			info.SetType(typeof(DiscardType));
		}
		public DiscardType()
		{
		}

		public void Dispose()
		{

		}
	}
}
