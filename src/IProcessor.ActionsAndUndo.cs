using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using DentalBaseDotNet;
using DentalData;
using System.Xml.Serialization;
using welnodor.Maintenance;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

namespace DentalHelperLib
{
  /// <summary>
  /// Base of the processors that work on the teeth. The PrepareAction, the UpdateAction and the FinalizeAction functions are executed on the teeth the processor applies to.
  /// </summary>
  public partial class IProcessor : DentalProcessors.Models.Interface.IIProcessor, IDisposable
  {
    #region RunFunctionOnObjects
    public static List<TResult> RunFunctionOnObjects3<T1, T2, T3, TResult>(List<Tuple<T1, T2, T3>> objects, Func<T1, T2, T3, TResult> delegateToRunOnEachObject)
    {
      return RunFunctionOnObjects(objects, (Tuple<T1, T2, T3> t) => delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3));
    }

    public static List<TResult> RunFunctionOnObjects4<T1, T2, T3, T4, TResult>(List<Tuple<T1, T2, T3, T4>> objects, Func<T1, T2, T3, T4, TResult> delegateToRunOnEachObject)
    {
      return RunFunctionOnObjects(objects, (Tuple<T1, T2, T3, T4> t) => delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3, t.Item4));
    }

    public static List<TResult> RunFunctionOnObjects5<T1, T2, T3, T4, T5, TResult>(List<Tuple<T1, T2, T3, T4, T5>> objects, Func<T1, T2, T3, T4, T5, TResult> delegateToRunOnEachObject)
    {
      return RunFunctionOnObjects(objects, (Tuple<T1, T2, T3, T4, T5> t) => delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5));
    }

    public static List<TResult> RunFunctionOnObjects6<T1, T2, T3, T4, T5, T6, TResult>(List<Tuple<T1, T2, T3, T4, T5, T6>> objects, Func<T1, T2, T3, T4, T5, T6, TResult> delegateToRunOnEachObject)
    {
      return RunFunctionOnObjects(objects, (Tuple<T1, T2, T3, T4, T5, T6> t) => delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5, t.Item6));
    }

    public static List<TResult> RunFunctionOnObjects7<T1, T2, T3, T4, T5, T6, T7, TResult>(List<Tuple<T1, T2, T3, T4, T5, T6, T7>> objects, Func<T1, T2, T3, T4, T5, T6, T7, TResult> delegateToRunOnEachObject)
    {
      return RunFunctionOnObjects(objects, (Tuple<T1, T2, T3, T4, T5, T6, T7> t) => delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5, t.Item6, t.Item7));
    }


    public static List<TResult> RunFunctionOnObjects1<T, T1, TResult>(List<T> objects, Func<T, T1, TResult> delegateToRunOnEachObject, T1 t1)
    {
      return RunFunctionOnObjects(objects, delegate(T t) { return delegateToRunOnEachObject(t, t1); });
    }

    public static List<TResult> RunFunctionOnObjects2<T, T1, T2, TResult>(List<T> objects, Func<T, T1, T2, TResult> delegateToRunOnEachObject, T1 t1, T2 t2)
    {
      return RunFunctionOnObjects(objects, delegate(T t) { return delegateToRunOnEachObject(t, t1, t2); });
    }

    public static List<TResult> RunFunctionOnObjects3<T, T1, T2, T3, TResult>(List<T> objects, Func<T, T1, T2, T3, TResult> delegateToRunOnEachObject, T1 t1, T2 t2, T3 t3)
    {
      return RunFunctionOnObjects(objects, delegate(T t) { return delegateToRunOnEachObject(t, t1, t2, t3); });
    }

    public static List<TResult> RunFunctionOnObjects4<T, T1, T2, T3, T4, TResult>(List<T> objects, Func<T, T1, T2, T3, T4, TResult> delegateToRunOnEachObject, T1 t1, T2 t2, T3 t3, T4 t4)
    {
      return RunFunctionOnObjects(objects, delegate(T t) { return delegateToRunOnEachObject(t, t1, t2, t3, t4); });
    }

    public static List<TResult> RunFunctionOnObjects5<T, T1, T2, T3, T4, T5, TResult>(List<T> objects, Func<T, T1, T2, T3, T4, T5, TResult> delegateToRunOnEachObject, T1 t1, T2 t2, T3 t3, T4 t4, T5 t5)
    {
      return RunFunctionOnObjects(objects, delegate(T t) { return delegateToRunOnEachObject(t, t1, t2, t3, t4, t5); });
    }


    #endregion RunFunctionOnObjects

    #region RunActionOnObjects

    public static void RunActionOnObjects1<T1>(List<Tuple<T1>> objects, Action<T1> delegateToRunOnEachObject)
    {
      RunActionOnObjects(objects, (Tuple<T1> t) => { delegateToRunOnEachObject(t.Item1); return; });
    }

    public static void RunActionOnObjects2<T1, T2>(List<Tuple<T1, T2>> objects, Action<T1, T2> delegateToRunOnEachObject)
    {
      RunActionOnObjects(objects, (Tuple<T1, T2> t) => { delegateToRunOnEachObject(t.Item1, t.Item2); return; });
    }

    public static void RunActionOnObjects3<T1, T2, T3>(List<Tuple<T1, T2, T3>> objects, Action<T1, T2, T3> delegateToRunOnEachObject)
    {
      RunActionOnObjects(objects, (Tuple<T1, T2, T3> t) => { delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3); return; });
    }

    public static void RunActionOnObjects4<T1, T2, T3, T4>(List<Tuple<T1, T2, T3, T4>> objects, Action<T1, T2, T3, T4> delegateToRunOnEachObject)
    {
      RunActionOnObjects(objects, (Tuple<T1, T2, T3, T4> t) => { delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3, t.Item4); return; });
    }

    public static void RunActionOnObjects5<T1, T2, T3, T4, T5>(List<Tuple<T1, T2, T3, T4, T5>> objects, Action<T1, T2, T3, T4, T5> delegateToRunOnEachObject)
    {
      RunActionOnObjects(objects, (Tuple<T1, T2, T3, T4, T5> t) => { delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5); return; });
    }

    public static void RunActionOnObjects6<T1, T2, T3, T4, T5, T6>(List<Tuple<T1, T2, T3, T4, T5, T6>> objects, Action<T1, T2, T3, T4, T5, T6> delegateToRunOnEachObject)
    {
      RunActionOnObjects(objects, (Tuple<T1, T2, T3, T4, T5, T6> t) => { delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5, t.Item6); return; });
    }

    public static void RunActionOnObjects7<T1, T2, T3, T4, T5, T6, T7>(List<Tuple<T1, T2, T3, T4, T5, T6, T7>> objects, Action<T1, T2, T3, T4, T5, T6, T7> delegateToRunOnEachObject)
    {
      RunActionOnObjects(objects, (Tuple<T1, T2, T3, T4, T5, T6, T7> t) => { delegateToRunOnEachObject(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5, t.Item6, t.Item7); return; });
    }


    public static void RunActionOnObjects1<T, T1>(List<T> objects, Action<T, T1> delegateToRunOnEachObject, T1 t1)
    {
      RunActionOnObjects(objects, delegate(T t) { delegateToRunOnEachObject(t, t1); return; });
    }

    public static void RunActionOnObjects2<T, T1, T2>(List<T> objects, Action<T, T1, T2> delegateToRunOnEachObject, T1 t1, T2 t2)
    {
      RunActionOnObjects(objects, delegate(T t) { delegateToRunOnEachObject(t, t1, t2); return; });
    }

    public static void RunActionOnObjects3<T, T1, T2, T3>(List<T> objects, Action<T, T1, T2, T3> delegateToRunOnEachObject, T1 t1, T2 t2, T3 t3)
    {
      RunActionOnObjects(objects, delegate(T t) { delegateToRunOnEachObject(t, t1, t2, t3); return; });
    }

    public static void RunActionOnObjects4<T, T1, T2, T3, T4>(List<T> objects, Action<T, T1, T2, T3, T4> delegateToRunOnEachObject, T1 t1, T2 t2, T3 t3, T4 t4)
    {
      RunActionOnObjects(objects, delegate(T t) { delegateToRunOnEachObject(t, t1, t2, t3, t4); return; });
    }

    public static void RunActionOnObjects5<T, T1, T2, T3, T4, T5>(List<T> objects, Action<T, T1, T2, T3, T4, T5> delegateToRunOnEachObject, T1 t1, T2 t2, T3 t3, T4 t4, T5 t5)
    {
      RunActionOnObjects(objects, delegate(T t) { delegateToRunOnEachObject(t, t1, t2, t3, t4, t5); return; });
    }
    #endregion RunActionOnObjects

    private static void HandleRunActionParameterizedThreadStart(object o)
    {
      Action act = (Action)o;
      if (act == null)
        return;
      act();
    }


    /// <summary>
    /// Runs the given actions via RunOnObjects.
    /// </summary>
    /// <param name="actions"></param>
    /// <param name="NumberOfMaximumThreadsIgnoringCPUCount"></param>
    public static void RunActions(List<Action> actions, int NumberOfMaximumThreadsIgnoringCPUCount = -1)
    {
      if (actions == null || actions.Count == 0)
        return;

      RunOnObjects(actions, HandleRunActionParameterizedThreadStart, NumberOfMaximumThreadsIgnoringCPUCount);
    }



    /// <summary>
    /// Tries to run the PrepareAction while avoiding the hang detection of Windows on the application main thread.
    /// </summary>
    /// <returns>true if the PrepareAction was run</returns>
    public bool TryRunPrepareActionAvoidWindowsHangDetection()
    {
      return TryRunFunctionAvoidWindowsHangDetection(new Action(this.PrepareAction));
    }
    /// <summary>
    /// Tries to run the UpdateAction while avoiding the hang detection of Windows on the application main thread.
    /// </summary>
    /// <returns>true if the UpdateAction was run</returns>
    public bool TryRunUpdateActionAvoidWindowsHangDetection()
    {
      return TryRunFunctionAvoidWindowsHangDetection(new Action(this.UpdateAction));
    }
    /// <summary>
    /// Tries to run the FinalizeAction while avoiding the hang detection of Windows on the application main thread.
    /// </summary>
    /// <returns>true if the FinalizeAction was run</returns>
    public bool TryRunFinalizeActionAvoidWindowsHangDetection()
    {
      return TryRunFunctionAvoidWindowsHangDetection(new Action(this.FinalizeAction));
    }

    /// <summary>
    /// Runs the delegate via RunFunctionAvoidWindowsHangDetection, unless the avoidance is switched off, the current thread runs in a non message queue blocking area or such a call is already running on this thread.
    /// </summary>
    /// <returns>true if the delegate was run</returns>
    public static bool TryRunFunctionAvoidWindowsHangDetection(Delegate func)
    {
      return TryRunFunctionAvoidWindowsHangDetection(func, null);
    }

    /// <summary>
    /// Runs the delegate via RunFunctionAvoidWindowsHangDetection, unless the avoidance is switched off, the current thread runs in a non message queue blocking area or such a call is already running on this thread.
    /// </summary>
    /// <returns>true if the delegate was run</returns>
    public static bool TryRunFunctionAvoidWindowsHangDetection(Delegate func, object[] args)
    {
      object retVal = null;
      return TryRunFunctionAvoidWindowsHangDetection(func, args, ref retVal);
    }


    /// <summary>
    /// Runs the delegate via RunFunctionAvoidWindowsHangDetection, unless the avoidance is switched off, the current thread runs in a non message queue blocking area or such a call is already running on this thread.
    /// </summary>
    /// <returns>true if the delegate was run; its result is then in retVal</returns>
    public static bool TryRunFunctionAvoidWindowsHangDetection(Delegate func, object[] args, ref object retVal)
    {
      // Returns false without running when avoidance is switched off, when the thread is in a non
      // message queue blocking area, or when a call is already running through this counter. The
      // counter makes nested calls fall back to the caller's own direct path instead of pumping
      // messages again from inside a pumped run.
      if (!ProcessorAvoidWindowsHangDetection || ThreadPowerAcquiration.IsCurrentlyRunningInNonThreadMessageQueueBlockingArea || _TryRunFunctionAvoidWindowsHangDetection > 0)
        return false;

      // The counter is raised before the run and lowered in finally, so a throwing delegate cannot
      // leave it stuck above zero and block all later tries.
      _TryRunFunctionAvoidWindowsHangDetection++;
      try
      {
        // Exceptions from the delegate pass through to the caller. retVal is only written when the
        // run completes normally.
        retVal = RunFunctionAvoidWindowsHangDetection(func, args);
      }
      finally
      {
        _TryRunFunctionAvoidWindowsHangDetection--;
      }
      return true;
    }

    /// <summary>
    /// Runs the delegate with the argument via RunFunctionAvoidWindowsHangDetection, unless the avoidance is switched off, the current thread runs in a non message queue blocking area or such a call is already running on this thread.
    /// </summary>
    /// <returns>true if the delegate was run</returns>
    public static bool TryRunFunctionWithArgumentsAvoidWindowsHangDetection<T>(Delegate func, T arg)
    {
      // The same guard as the general overload is checked here first, so that no argument array is
      // built when the call would be refused anyway.
      if (!ProcessorAvoidWindowsHangDetection || ThreadPowerAcquiration.IsCurrentlyRunningInNonThreadMessageQueueBlockingArea || _TryRunFunctionAvoidWindowsHangDetection > 0)
        return false;

      return TryRunFunctionAvoidWindowsHangDetection(func, new Object[] { arg });
    }

    /// <summary>
    /// Runs the delegate with the arguments via RunFunctionAvoidWindowsHangDetection, unless the avoidance is switched off, the current thread runs in a non message queue blocking area or such a call is already running on this thread.
    /// </summary>
    /// <returns>true if the delegate was run</returns>
    public static bool TryRunFunctionWithArgumentsAvoidWindowsHangDetection<T1, T2>(Delegate func, T1 arg1, T2 arg2)
    {
      if (!ProcessorAvoidWindowsHangDetection || ThreadPowerAcquiration.IsCurrentlyRunningInNonThreadMessageQueueBlockingArea || _TryRunFunctionAvoidWindowsHangDetection > 0)
        return false;

      return TryRunFunctionAvoidWindowsHangDetection(func, new Object[] { arg1, arg2 });
    }


    /// <summary>
    /// Runs the delegate and avoids the hang detection of Windows on the application main thread.
    /// The delegate is run directly if the avoidance is switched off or the current thread runs in a non message queue blocking area.
    /// </summary>
    /// <returns>The result of the delegate</returns>
    public static object RunFunctionAvoidWindowsHangDetection(Delegate func)
    {
      return RunFunctionAvoidWindowsHangDetection(func, null);
    }

    /// <summary>
    /// Runs the delegate and avoids the hang detection of Windows on the application main thread.
    /// The delegate is run directly if the avoidance is switched off or the current thread runs in a non message queue blocking area.
    /// </summary>
    /// <returns>The result of the delegate</returns>
    public static object RunFunctionAvoidWindowsHangDetection(Delegate func, object[] args)
    {
      if (func == null)
        return null;

      // Direct path: with avoidance off or inside a non message queue blocking area, the delegate
      // runs synchronously on the calling thread with no message pumping.
      if (!IProcessor.ProcessorAvoidWindowsHangDetection || ThreadPowerAcquiration.IsCurrentlyRunningInNonThreadMessageQueueBlockingArea)
      {
        try
        {
          // A null args array calls DynamicInvoke with no arguments, so a parameterless delegate
          // still works when no array is given.
          if (args == null)
            return func.DynamicInvoke();
          return func.DynamicInvoke(args);
        }
        finally
        {
          //To restrict the error reporting in dialogs from relocking the application in non visual background thread environments like welnodor.ebs:
          DentalData.Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
        }
      }
      else
      {
        // A redraw callback is passed only when the WPF redraw setting is on. Otherwise null is
        // passed and the run keeps the window responsive without forcing render passes.
        EventHandler m = DentalData.Config.ApplicationSettings.ProcessorAvoidWindowsHangDetectionDoWPFRedraw ? new EventHandler(__internMessageLoopDelegate) : null;

        try
        {
          // Also covers the case where a nested TryRun call, refused by the counter, reaches this
          // path directly.
          return ThreadPowerAcquiration.RunThisFunctionAvoidWindowsHangDetection(func, args, m);
        }
        finally
        {
          //To restrict the error reporting in dialogs from relocking the application in non visual background thread environments like welnodor.ebs:
          DentalData.Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
        }
      }
    }

    public static void __internMessageLoopDelegate(object sender, EventArgs args)
    {
      DentalConfig.VisualTreeConfigurator.DoWPFRedrawEvents(System.Windows.Threading.DispatcherPriority.Render, true);
    }


    public System.Windows.Threading.Dispatcher Dispatcher
    {
      get
      {
        // With no teeth there is no jaw to ask, so the dispatcher of the current thread is used.
        // This can be null if that thread never created one.
        if (m_teeth == null || m_teeth.Count == 0)
          return System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);
        else
          return m_teeth[0].Jaw.Dispatcher;
      }
    }




    protected void LogFinalizeActionCall()
    {
      DentalConfig.ErrorReporting.AddSessionEvent("Processor.FinalizeAction(Type=" + this.GetType().ToString() + ", ApplicableTeeth=" + (m_ApplicableTeeth == null ? "null" : ToothList.ToothNumbersForFileNames(m_ApplicableTeeth, true)) + ", Teeth=" + (m_teeth == null ? "null" : ToothList.ToothNumbersForFileNames(m_teeth, true)) + ")");
      // The usage key is the type name with the "DentalProcessors." prefix and the word
      // "Processor" removed. For example, DentalProcessors.TrimProcessor is logged as
      // DPFinalize.Trim.
      ExoAppInfo.StatisticsLogUsage("DPFinalize." + this.GetType().ToString().Replace("DentalProcessors.", "").Replace("Processor", ""));
    }

    public virtual void FinalizeAction()
    {
      LogFinalizeActionCall();

      // The scene is fetched before the per-tooth run, so it can be redrawn afterwards even if the
      // tooth actions change what GetScene would return.
      Scene sc = GetScene();

      // A thread limit of 0 is passed when multithreading is off, which runs the teeth one after
      // another.
      RunOnTeeth(ApplicableTeeth, (ParameterizedThreadStart)LaunchFinalizeActionForTooth, MultithreadAction ? NumberOfMaximumThreadsIgnoringCPUCount : 0);

      if (sc != null)
        sc.EnforceDrawNow();

      // Per-tooth errors are collected in ProcessorException during the run. They are thrown only
      // here, after the redraw, so that partial results are still shown before the exception.
      if (ProcessorException.Error && ThrowProcessorExceptionAutomatically)
        throw ProcessorException;
    }



    /// <summary>
    /// Runs the finalize action on the given teeth and redraws the scene
    /// </summary>
    /// <param name="teeth"></param>
    public virtual void FinalizeActionForTeeth(List<Tooth> teeth)
    {
      DentalConfig.ErrorReporting.AddSessionEvent("Processor.FinalizeActionForTeeth(Type=" + this.GetType().ToString() + ", ApplicableTeeth=" + (m_ApplicableTeeth == null ? "null" : ToothList.ToothNumbersForFileNames(m_ApplicableTeeth, true)) + ", Teeth=" + (m_teeth == null ? "null" : ToothList.ToothNumbersForFileNames(m_teeth, true)) + ", WorkTeeth=" + (teeth == null ? "null" : ToothList.ToothNumbersForFileNames(teeth, true)) + ")");

      Scene sc = GetScene();

      RunOnTeeth(teeth, (ParameterizedThreadStart)LaunchFinalizeActionForTooth, MultithreadAction ? NumberOfMaximumThreadsIgnoringCPUCount : 0);

      if (sc != null)
        sc.EnforceDrawNow();

      if (ProcessorException.Error && ThrowProcessorExceptionAutomatically)
        throw ProcessorException;
    }
    /// <summary>
    /// Single function to do first action used by welnodor UI interaction (doesn't worry about others)
    /// </summary>
    public virtual void PrepareActionForTeeth()
    {
      // The return value is discarded. The call is made only for what GetScene does as it runs.
      GetScene();

      RunOnTeeth(ApplicableTeeth, (ParameterizedThreadStart)LaunchPrepareActionForTooth, MultithreadAction ? NumberOfMaximumThreadsIgnoringCPUCount : 0);

      if (ProcessorException.Error && ThrowProcessorExceptionAutomatically)
        throw ProcessorException;
    }
    /// <summary>
    /// Single function to do update action used by welnodor UI interaction (doesn't worry about others)
    /// </summary>
    public virtual void UpdateAction()
    {
      GetScene();

      RunOnTeeth(ApplicableTeeth, (ParameterizedThreadStart)LaunchUpdateActionForTooth, MultithreadAction ? NumberOfMaximumThreadsIgnoringCPUCount : 0);

      if (ProcessorException.Error && ThrowProcessorExceptionAutomatically)
        throw ProcessorException;
    }
    /// <summary>
    /// Single function to do update action used by welnodor UI interaction (doesn't worry about others)
    /// </summary>
    public virtual void UpdateActionForTeeth(List<Tooth> teeth)
    {
      GetScene();

      RunOnTeeth(teeth, (ParameterizedThreadStart)LaunchUpdateActionForTooth, MultithreadAction ? NumberOfMaximumThreadsIgnoringCPUCount : 0);

      if (ProcessorException.Error && ThrowProcessorExceptionAutomatically)
        throw ProcessorException;
    }



    /// <summary>
    /// These per-tooth hooks are empty by default. Derived processors override only the stages they
    /// need.
    /// </summary>
    public virtual void PrepareActionForTooth()
    { }
    public virtual void PrepareActionForTooth(Tooth t)
    { }
    public virtual void FinalizeActionForTooth(Tooth t)
    { }
    public virtual void UpdateActionForTooth(Tooth t)
    { }


    public virtual void UndoAction()
    {
      DentalConfig.ErrorReporting.AddSessionEvent("Processor.UndoAction(Type=" + this.GetType().ToString() + ", ApplicableTeeth=" + (m_ApplicableTeeth == null ? "null" : ToothList.ToothNumbersForFileNames(m_ApplicableTeeth, true)) + ", Teeth=" + (m_teeth == null ? "null" : ToothList.ToothNumbersForFileNames(m_teeth, true)) + ")");
      ExoAppInfo.StatisticsLogUsage("DPUndo." + this.GetType().ToString().Replace("DentalProcessors.", "").Replace("Processor", ""));

      // All undo and backup access locks on this instance, so parallel per-tooth actions never
      // touch m_UndoActionBackup at the same time.
      Monitor.Enter(this);
      try
      {
        // Without a stored backup, undo does nothing at all.
        if (this.m_UndoActionBackup != null)
          this.m_UndoActionBackup.Undo();
      }
      finally
      {
        Monitor.Exit(this);
      }

    }


    public virtual void UndoAction(Tooth t)
    {
      Monitor.Enter(this);
      try
      {
        if (this.m_UndoActionBackup != null)
          this.m_UndoActionBackup.Undo(t);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }
    public virtual void UndoAction(Tooth t, ToothPartTypeCollection partTypes)
    {
      Monitor.Enter(this);
      try
      {
        if (this.m_UndoActionBackup != null)
          this.m_UndoActionBackup.Undo(t, partTypes);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }
    public virtual void UndoAction(ToothPartTypeCollection partTypes)
    {
      Monitor.Enter(this);
      try
      {
        if (this.m_UndoActionBackup != null)
          this.m_UndoActionBackup.Undo(partTypes);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }
    public virtual void UndoAction(Tooth t, ToothPart part)
    {
      Monitor.Enter(this);
      try
      {
        if (this.m_UndoActionBackup != null)
          this.m_UndoActionBackup.Undo(t,part);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }
    public virtual void UndoAction(ToothPart part)
    {
      Monitor.Enter(this);
      try
      {
        if (this.m_UndoActionBackup != null)
          this.m_UndoActionBackup.Undo(part);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }
    
    public virtual void Backup_TrimAllAfterUndoAction(ToothPart part)
    {
      Monitor.Enter(this);
      try
      {
        if (this.m_UndoActionBackup != null)
          this.m_UndoActionBackup.Backup_TrimAllAfterUndoAction(part);
      }
      finally
      {
        Monitor.Exit(this);
      }
    }




    public virtual void UndoActionStoreBackup(bool overWriteExistingBackup)
    {
      // Temporary processors never keep backups, so every undo on them has no effect.
      if (IsTemporaryProcessorSoDontStoreBackupsAtAll)
        return;



      Monitor.Enter(this);
      try
      {
        // The interactive-session cache is filled while the lock is held and before any tooth
        // backup is taken.
        if (this.TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts && TreatmentPlanOptionInteractiveSessionShallFilterModifiedAndInputParts_CacheInUndoActionStoreBackupCallAutomatically)
        {
          this.TreatmentPlanOptionInteractiveSessionStoreResultsInCache();
        }

        // Chooses between only the applicable teeth and all teeth of the processor. A null list
        // returns early, and the finally block still releases the lock.
        List<Tooth> l = UndoActionStoreBackupForApplicableTeethOnly ? ApplicableTeeth : m_teeth;
        if (l == null)
          return;
        foreach (Tooth t in l)
        {
          if (t != null)
            UndoActionStoreBackup(t, overWriteExistingBackup);
        }
      }
      finally
      {
        Monitor.Exit(this);
      }
    }



    /// <summary>
    /// So that we do not have to store all neighbour teeth as ExtraProcessorsApplied we read this now at the end of all processing.
    /// </summary>
    public void UndoActionStoreExtraProcessorsAppliedOfPartsInTeethThatAreNotModifiedParts()
    {
      // This call needs the backup built by UndoActionStoreBackup, so calling it before any backup
      // exists throws.
      if (this.m_UndoActionBackup == null)
        throw new Exception("UndoActionStoreExtraProcessorsAppliedOfPartsInTeethThatAreNotModifiedParts must not be called before UndoActionStoreBackup");
      m_UndoActionBackup.StoreExtraProcessorsAppliedOfPartsInTeethThatAreNotModifiedParts();
    }



    /// <summary>
    /// Used by patchfit merging to patch up previously processed 
    /// </summary>
    /// <param name="overWriteExistingBackupOfrPart"></param>
    public bool UndoActionStoreBackupForAdditionalPartInExistingToothBackup(Tooth tooth, ToothPart tp, bool overWriteExistingBackupOfrPart)
    {
      // Returns false when nothing could be added: null input, a temporary processor, no backup
      // yet, or no backup for this tooth.
      if (tp == null || tooth == null)
        return false;
      if (IsTemporaryProcessorSoDontStoreBackupsAtAll)
        return false;

      Monitor.Enter(this);
      try
      {
        if (m_UndoActionBackup != null)
        {
          ToothBackup tb = m_UndoActionBackup.GetBackup(tooth);
          if (tb != null)
            return tb.Backup_AddPart(tp, overWriteExistingBackupOfrPart, true);
        }
      }
      finally
      {
        Monitor.Exit(this);
      }

      return false;
    }

    public void UndoActionStoreBackup(Tooth tooth, bool overWriteExistingBackup)
    {
      if (IsTemporaryProcessorSoDontStoreBackupsAtAll)
        return;
      if (tooth == null)
        return;
      Monitor.Enter(this);
      try
      {
        // The backup container is created lazily, on the first tooth that is backed up.
        if (m_UndoActionBackup == null)
          m_UndoActionBackup = new IProcessorBackup();
        else
        {
          if (m_UndoActionBackup.GetBackup(tooth) != null)
          {
            // An existing backup for this tooth is kept unless overwriting is asked for. The early
            // return inside try still releases the lock in finally.
            if (!overWriteExistingBackup)
              return;

            // The old backup is removed before the new one is added, so each tooth has at most one
            // backup.
            m_UndoActionBackup.RemoveBackup(tooth, true);
          }
        }

        // The part types backed up are the directly modified parts plus the indirectly modified
        // parts, with no duplicates.
        ToothPartTypeCollection ptypes = new ToothPartTypeCollection(GetModifiedParts());

        ToothPartTypeCollection modifiedPartsIndirectly = GetModifiedPartsIndirectly();

        if (modifiedPartsIndirectly != null)
        {
          foreach (ToothPartType ptype in modifiedPartsIndirectly)
          {
            if (!ptypes.Contains(ptype))
              ptypes.Add(ptype);
          }
        }

        // When shared meshes are ignored, a tooth whose first part holds a shared mesh gets no
        // backup. Teeth with no parts are still backed up.
        if (!UndoActionIgnoreBackupForSharedMeshes || (tooth.Parts.Count <= 0 || !tooth.Parts[0].IsMeshObjectShared))
        {
          m_UndoActionBackup.AddBackup(tooth, ptypes, GetModifiedConstructionParameters(), ModifiesOnlyOnePart, ProcessorName, ProcessorBackupIgnoreTiltProjectMatrixChangesForToothPartTransformation);
        }
      }
      finally
      {
        Monitor.Exit(this);
      }
    }


    public List<ToothPart> BackupFindNewOrChangedPartsSinceProcessor(List<ToothPart> parts)
    {
      if (parts == null)
        return null;

      // With no backup, every given part counts as new. A copy of the list is returned so the
      // caller's list is never shared.
      if (m_UndoActionBackup == null)
        return new List<ToothPart>(parts);

      return m_UndoActionBackup.FindNewOrChangedPartsSinceProcessorUndoBackup(parts);
    }





    #region Destructor

    ~IProcessor()
    {
      // The finalizer runs on the GC thread, so it only traces and disposes with false; it must
      // not touch other managed objects.
      if (debug_IProcessorInstances)
        Trace.WriteLine("IProcessor-GC-Finalizer (wasDisposed=" + wasDisposed.ToString() + ") for ", this.GetType().ToString() + " ( IC= " + this._IProcessorInstanceCounter.ToString() + " )");

      // Only undisposed processors that still hold teeth are cleaned up here. Dispose(false) is
      // the fallback for callers that skipped Dispose.
      if (!this.wasDisposed && this.m_teeth != null)
      {
        if (debug_IProcessorInstances)
          Trace.WriteLine("IProcessor-GC-Finalizer calls Dispose(false) (wasDisposed=" + wasDisposed.ToString() + ") for ", this.GetType().ToString() + " ( IC= " + this._IProcessorInstanceCounter.ToString() + " )");

        if (DentalBaseDotNet.Viewer.CustomerID == 0)
        {
          // In unit test mode, a failed assert is caught and traced, so a missing Dispose does not
          // abort the test run from the finalizer thread.
          if (DentalData.Config.ApplicationSettings.UnitTestMode)
          {
            try
            {
              Trace.Assert(this.wasDisposed, "Why has a finalizer of a processor to call the dispose method? The calling procedures have to call Dispose in all cases! Faulty used processor: " + this.GetType().ToString() + " ( IC= " + this._IProcessorInstanceCounter.ToString() + " )");
            }
            catch (Exception ex)
            {
              System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
          }
          else
            Trace.Assert(this.wasDisposed, "Why has a finalizer of a processor to call the dispose method? The calling procedures have to call Dispose in all cases! Faulty used processor: " + this.GetType().ToString() + " ( IC= " + this._IProcessorInstanceCounter.ToString() + " )");
        }

        Dispose(false);
      }
    }

    public void DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLog()
    {
      List<ToothPart> parts = GetAllPartsToModifyIncludingGetModifiedPartsIndirectly();

      if (parts == null || parts.Count == 0)
        return;

      foreach (var part in parts)
      {
        // Disposed viewer objects are skipped, because their mesh can no longer be cleaned.
        if (!part.IsDisposedViewerObject)
          part.DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLog();
      }
    }

    #endregion

    public bool InteractivityRequired
    {
      get
      {
        // m_controlTypeName is used to check if the processor is
        // correctly configured
        if (m_controlTypeName == null)
          return false;
        return m_interactivityRequired;
      }
      set
      {
        m_interactivityRequired = value;
      }
    }

    public bool MultithreadAction
    {
      get
      {
        // The global no-multithreading setting overrides the processor's own setting, so the
        // per-tooth runs go sequential.
        if (DentalData.Config.ApplicationSettings.NoMultiThreading)
          return false;
        return this.m_MultithreadAction;
      }
      set { this.m_MultithreadAction = value; }
    }

    /// <summary>
    /// The exception collecting the errors of the processor run; the caller can evaluate it after a run
    /// </summary>
    public ToothProcessorException ProcessorException
    {
      get { return this.m_Exception; }
    }
    public void ProcessorExceptionReset()
    {
      // A fresh exception object clears the collected errors before the next run. Without a reset,
      // old errors would be thrown again after later runs.
      m_Exception = new ToothProcessorException(this);
    }
  }
}
