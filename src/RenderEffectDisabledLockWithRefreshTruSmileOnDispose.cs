/*
 * Disables render effects on a tooth part while the object lives, then on disposal releases that
 * lock and refreshes the part's TruSmile effect, unless the weakly held part was collected or its
 * viewer object disposed.
 */
namespace DentalHelperLib;

using System;
using System.Windows;

using DentalData;
using DentalBaseDotNet;

public class RenderEffectDisabledLockWithRefreshTruSmileOnDispose : IDisposable
{
	public RenderEffectDisabledLockWithRefreshTruSmileOnDispose(ToothPart toothPart)
		: this(toothPart, true)
	{
	}

	public RenderEffectDisabledLockWithRefreshTruSmileOnDispose(ToothPart toothPart, bool clearEffectOnAcquire)
	{
		// With a null part both fields stay null, so disposal only marks the object disposed.
		if (toothPart != null)
		{
			this.m_ref = new WeakReference(toothPart);
			this.m_lock = ((ViewerObject)toothPart).GetRenderEffectDisabledLock(clearEffectOnAcquire);
		}
	}

	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
		// Repeat calls stop here, so release and refresh run at most once.
		if (this.m_isDisposed)
		{
			return;
		}
		if (disposing)
		{
			if (this.m_lock != null)
			{
				this.m_lock.Dispose();
				this.m_lock = null;
			}
			if (this.m_ref != null)
			{
				ToothPart toothPart = this.m_ref.Target as ToothPart;
				if (toothPart != null && !((ViewerObject)toothPart).IsDisposedViewerObject)
				{
					RenderEffectProvider.RefreshTruSmile(toothPart, true, false);
				}
				this.m_ref = null;
			}
		}
		this.m_isDisposed = true;
	}

	protected ViewerObject.RenderEffectDisabledLock m_lock;

	protected WeakReference m_ref;

	private bool m_isDisposed;
}
