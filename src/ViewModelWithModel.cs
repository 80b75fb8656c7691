/*
 * Fills the load hook with a model. A passed object converted to TModel is used when the result is
 * not null; otherwise OnLoadModel supplies one, and subclasses must override it when they load
 * without a model. Unloading hands the current model to OnModelUnloaded.
 */
using System;
using DentalConfig.TypeExtensions;

namespace DentalHelperLib;

public abstract class ViewModelWithModel<TModel> : ViewModel, IViewModelWithModel where TModel : class
{
	protected sealed override void OnLoad(object model)
	{
		TModel tmodel = model.As<TModel>();
		if (tmodel == null)
		{
			tmodel = OnLoadModel();
		}
		ModelInternal = tmodel;
		OnModelLoaded();
	}

	protected sealed override void OnUnload()
	{
		OnModelUnloaded(ModelInternal);
	}

	protected TModel ModelInternal { get; private set; }

	public object Model => ModelInternal;

	protected virtual TModel OnLoadModel()
	{
		throw new InvalidOperationException("OnLoadModel must be overriden by child class if no model data is passed in OnLoad");
	}

	protected virtual void OnModelLoaded()
	{
	}

	protected virtual void OnModelUnloaded(TModel oldModel)
	{
	}
}
