/*
 * Adds a load and unload cycle to MVVM Light's ViewModelBase. Load first unloads any earlier
 * state, runs the OnLoad hook, and then raises PropertyChanged for every public property so
 * bindings read all values again. Unload runs OnUnload only while the view model is loaded.
 */
using GalaSoft.MvvmLight;
using DentalConfig.TypeExtensions;
using DentalConfig.ViewModels;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace DentalHelperLib;

public abstract class ViewModel : ViewModelBase, IViewModel
{
	private bool _isLoaded;

	protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
	{
		// MVVM Light's Set stores the value and raises PropertyChanged only when it differs,
		// returning whether it changed.
		return Set(propertyName, ref storage, value);
	}

	protected void Refresh()
	{
		foreach (PropertyInfo prop in GetType().GetProperties())
		{
			RaisePropertyChanged(prop.Name);
		}
	}

	public void Load(object model = null)
	{
		Unload();
		OnLoad(model);
		Refresh();
		_isLoaded = true;
	}

	public void Unload()
	{
		if (!_isLoaded)
		{
			return;
		}
		OnUnload();
		_isLoaded = false;
	}

	protected virtual void OnLoad(object model)
	{
	}

	protected virtual void OnUnload()
	{
	}
}
