using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility
{
    /// <summary>
    /// Manages a pool of Scenes where new Scenes can be created, and used Scenes can be returned
    /// </summary>
    public class OffscreenScenesManager : IDisposable
    {
        private int _poolSize;
        private BlockingCollection<Scene> _scenes = new BlockingCollection<Scene>();
        /// <summary>
        /// Keeps every scene created here, including ones currently lent out. It is filled only in
        /// Initialize and is used to check ownership on return.
        /// </summary>
        private List<Scene> _scenesRefSaver = new List<Scene>();
        private Scene _mainScene;
        private Dispatcher _uiThreadDispatcher;
        private AsyncOperationWatchDog _watchDog;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="poolSize">Number of Scenes that are created inside the offscrenn-SceneManager-Pool</param>
        /// <param name="mainScene">Reference to the Scene that is used for visulaisation inside the MainWindow</param>
        /// <param name="uiThreadDispatcher">Dispatcher of the MainWindow to make Scene Viewer Sharing calls on the UI Thread</param>
        /// <param name="watchDog">WatchDog to cancel tasks that work on the Scenes Pool</param>
        public OffscreenScenesManager(int poolSize, Scene mainScene, Dispatcher uiThreadDispatcher, AsyncOperationWatchDog watchDog = null)
        {
            _poolSize = poolSize;
            _mainScene = mainScene;
            _uiThreadDispatcher = uiThreadDispatcher;
            _watchDog = watchDog;
            // Invoke is synchronous, so the pool holds all poolSize scenes before the constructor
            // returns. With a poolSize of zero or less, the pool stays empty and every
            // GetSceneFromPool call waits.
            _uiThreadDispatcher.Invoke(Initialize);
        }


        private void Initialize()
        {
            for (int i = 0; i < _poolSize; i++)
            {
                Scene newScene = new Scene();
                _scenes.Add(newScene);
                _scenesRefSaver.Add(newScene);

                //Shares the _mainScene to all offscreen scenes as a "blueprint"
                newScene.ViewerSharingParent = _mainScene;
                newScene.Initialize();
            }
        }


        /// <summary>
        /// Checks if the Task that works on the Scene-pool is cancelled
        /// </summary>
        public bool CancellationPending
        {
            get
            {
                // With no watchdog, cancellation is never reported.
                return _watchDog != null && _watchDog.CancellationPending;
            }
        }


        /// <summary>
        /// Returns a Scene from the offscren-SceneManager-Pool
        /// </summary>
        /// <exception cref="UserBreakException">Throws a UserBreakException when the Task that uses the resource is cancelled</exception>
        public Scene GetSceneFromPool()
        {
            // Cancellation is checked only before waiting. Once Take is waiting, it returns only
            // when some scene is given back.
            if (this.CancellationPending)
            {
                throw new UserBreakException();
            }
            //BlockingCollection.Take() waits for an element to re entering the Collection, if it is empty
            return _scenes.Take();
        }


        /// <summary>
        /// Returns a Scene back to the offscren-SceneManager-Pool
        /// </summary>
        public void ReturnSceneToPool(Scene scene)
        {
            // Only scenes created by this pool are accepted; any other scene is rejected before it
            // can enter the pool.
            if (!_scenesRefSaver.Contains(scene))
            {
                throw new ArgumentException("Returned scene to the OffscreenScenesManager that was not created in the OffscreenScenesManager");
            }
            // The scene is cleared before it re-enters the pool, so the next borrower always
            // receives an empty scene.
            scene.ClearScene();
            _scenes.Add(scene);
        }


        /// <summary>
        /// Disposes all created Scene objects inside the OffscreenScenesManager
        /// </summary>
        public void Dispose()
        {
            _uiThreadDispatcher.Invoke(DisposeInternal);
        }


        private void DisposeInternal()
        {
            for (int i = 0; i < _poolSize; i++)
            {
                // This takes exactly poolSize scenes, so it waits until every lent scene has been
                // returned. All returners must be disposed before this pool.
                _scenes.Take().Dispose();
            }
        }


        /// <summary>
        /// Return a Factory-Method to create a new OffscreenSceneReturner
        /// </summary>
        public Func<Scene, OffscreenSceneReturner> GetReturnerFactory()
        {
            return OffscreenSceneReturner.GetFactory(this);
        }
    }



    /// <summary>
    /// Represents an an type of hook to return a Scene to the OffscreenScenesManager where the Scene is hold
    /// </summary>
    public class OffscreenSceneReturner : IDisposable
    {
        private OffscreenScenesManager _offscreenScenesManager;
        private Scene _scene;

        public OffscreenSceneReturner(OffscreenScenesManager offscreenScenesManager, Scene scene)
        {
            _offscreenScenesManager = offscreenScenesManager;
            _scene = scene;
        }

        /// <summary>
        /// Dispose of an OffscreenSceneReturner automatically calls a return of the hold Scene back to the offscreenScenesManager
        /// </summary>

        public void Dispose()
        {
            _offscreenScenesManager.ReturnSceneToPool(_scene);
        }

        /// <summary>
        /// Returns a Factory-Method to create a new OffscreenSceneReturner with OffscreenScenesManager as context specification
        /// </summary>
        public static Func<Scene, OffscreenSceneReturner> GetFactory(OffscreenScenesManager offscreenScenesManager)
        {
            // The returned delegate captures this manager. A typical use is a using block around
            // factory(scene), so the scene goes back to the pool even when an exception is thrown.
            return (scene) =>
            {
                return new OffscreenSceneReturner(offscreenScenesManager, scene);
            };
        }
    }
}
