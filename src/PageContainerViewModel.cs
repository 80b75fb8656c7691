using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

#nullable enable
namespace DentalHelperLib
{
    /// <summary>
    /// Describes a non-UI view model that implements <see cref="IPageContainerViewModel"/>.
    /// </summary>
    public class PageContainerViewModel : ViewModel, IPageContainerViewModel
    {
        private readonly Dispatcher? _dispatcher;
        private int _selectedPageIndex;
        private object? _context;

        #region Properties
        /// <summary>
        /// Never null after construction; the constructor always assigns a dispatcher.
        /// </summary>
        private Dispatcher UIDisptacher => _dispatcher;

        /// <summary>
        /// The list of child pages of the window.
        /// </summary>
        public ObservableCollection<TabItem>? Pages { get; private set; }

        /// <summary>
        /// The current index of the tab selected in the page list.
        /// </summary>
        public int SelectedPageIndex
        {
            get { return _selectedPageIndex; }
            set
            {
                int currentPageIndex = _selectedPageIndex;
                // The old index is captured first so it can be restored if the switch is refused.
                if (SetProperty(ref _selectedPageIndex, value))
                {
                    if (!ActivatePage(currentPageIndex, _selectedPageIndex))
                    {
                        // Revert page index back if the activation step was cancelled.
                        UIDisptacher.BeginInvoke(new System.Action(() =>
                        {
                            SetProperty(ref _selectedPageIndex, currentPageIndex);
                        }), DispatcherPriority.ApplicationIdle);
                    }
                }
            }
        }
        /// <summary>
        /// Indicates if the page requires any changes to be saved.
        /// </summary>
        public bool HasPendingChanges
        {
            // Throws if pages have not been set.
            get { return Pages!.Any(page => (page.Content as PageViewModel)?.HasPendingChanges ?? false); }
        }

        /// <summary>
        /// Processor control attached to this page container.
        /// </summary>
        public IProcessorControl? AttachedProcessorControl { get; private set; }
        #endregion

        /// <summary>
        /// Constructs a new <see cref="PageContainerViewModel"/>
        /// </summary>
        /// <param name="context">The initial activation context that is send to the current active page.</param>
        public PageContainerViewModel(object? context)
        {
            _context = context;
            // Dispatcher sanity check.
            if (Application.Current != null)
            {
                _dispatcher = Application.Current.Dispatcher;
            }
            else
            {
                _dispatcher = Dispatcher.CurrentDispatcher;
            }
        }

        /// <summary>
        /// Retrieves the current activation context as instance of type <typeparamref name="T"/>/
        /// </summary>
        /// <typeparam name="T">The type to cast the activation context to.</typeparam>
        /// <returns></returns>
        protected T ContextAs<T>()
        {
            return (T) _context!;
        }

        /// <summary>
        /// Sets the child pages of the window.
        /// </summary>
        /// <param name="pages"></param>
        protected void SetPages(IEnumerable<TabItem> pages)
        {
            Pages = new ObservableCollection<TabItem>(pages);
        }

        #region Methods of IPageContainerViewModel
        /// <summary>
        /// Implementation of the <c>IPageContainerViewModel.Initialize</c> interface that initializes
        /// the child pages.
        /// </summary>
        /// <param name="processorControl"></param>
        /// <param name="flags"></param>
        /// <param name="defaultPageIndex"></param>
        public virtual void Initialize(IProcessorControl processorControl, PageInitializationFlags flags = PageInitializationFlags.None, int defaultPageIndex = 0)
        {
            AttachedProcessorControl = processorControl;

            // Default initialize child pages.
            foreach (var page in Pages!)
            {
                if (page.Content is PageViewModel childPage)
                {
                    childPage.Initialize(processorControl);
                    childPage.SetFinishCallback(OnPageFinishedCallback);
                }

                // Optional, but would not hurt to enable all pages by default.
                page.IsEnabled = flags.HasFlag(PageInitializationFlags.AllPagesEnabled);
            }

            // Set the default first page.
            if (!flags.HasFlag(PageInitializationFlags.DoNotActivateDefaultPage))
            {
                SetActivePage(defaultPageIndex);
            }
        }

        /// <summary>
        /// Cleans up the container and all child pages.
        /// </summary>
        /// <param name="processorControl"></param>
        public virtual void Cleanup(IProcessorControl processorControl)
        {
            // Deactivate active page.
            if (_selectedPageIndex >= 0 && _selectedPageIndex < Pages!.Count)
            {
                DeactivatePage(_selectedPageIndex);
                _selectedPageIndex = -1;
            }
            
            // Clean all pages.
            foreach (var page in Pages!)
            {
                if (page.Content is PageViewModel childPage)
                {
                    childPage.Cleanup();
                }
            }

        }
        #endregion

        #region Callbacks
        /// <summary>
        /// Callback that is registered to all pages on <see cref="Initialize"/>.
        /// During this callback, the parent container is informed if a page has finished.
        /// </summary>
        /// <param name="page"></param>
        private void OnPageFinishedCallback(PageViewModel page)
        {
            // Automatically switch to next page
            if (SelectedPageIndex < Pages!.Count)
            {
                SetActivePage(SelectedPageIndex + 1);
            }
        }
        #endregion

        #region Page activation methods.
        protected void SetPageEnabled(int pageIndex, bool enabled)
        {
            // Out-of-range indexes are clamped to the first or last page.
            pageIndex = System.Math.Max(0, System.Math.Min(Pages!.Count - 1, pageIndex));
            Pages[pageIndex].IsEnabled = enabled;
        }

        /// <summary>
        /// Sets the page with the given index active.
        /// </summary>
        /// <param name="pageIndex"></param>
        protected void SetActivePage(int pageIndex)
        {
            pageIndex = System.Math.Max(0, System.Math.Min(Pages!.Count - 1, pageIndex));
            // An already active page is left alone.
            if (Pages[pageIndex].Content is PageViewModel pageToBeActived && !pageToBeActived.IsActive)
            {
                if (SelectedPageIndex != pageIndex)
                {
                    // Switch active tab index
                    SelectedPageIndex = pageIndex;
                }
                else
                {
                    // Current tab index was not changed, manually activate the selected page.
                    ActivatePage(_selectedPageIndex, pageIndex);
                }
            }
        }


        /// <summary>
        /// Deactivates the page with the given index.
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <returns>Returns <see langword="true"/> if the page was deactivated.</returns>
        private bool DeactivatePage(int pageIndex)
        {
            if (pageIndex >= 0 && pageIndex < Pages!.Count && Pages[pageIndex].Content is PageViewModel pageToBeDeactived)
            {
                return pageToBeDeactived.IsActive ? pageToBeDeactived.Deactivate() : true;
            }
            return true;
        }

        /// <summary>
        /// Activates the page with the new index.
        /// The current index is deactivated first to ensure the switch is only possible if the
        /// the current page can be deactived.
        /// </summary>
        /// <param name="currentPageIndex"></param>
        /// <param name="pageIndex"></param>
        /// <returns>Returns <see langword="true"/> if the page with the new index has been activated successfully.</returns>
        private bool ActivatePage(int currentPageIndex, int pageIndex)
        {
            bool result;
            // If the current page refuses to deactivate, the new page is not activated and stays
            // as it was.
            if (result = DeactivatePage(currentPageIndex))
            {
                if (Pages![pageIndex].Content is PageViewModel pageToBeActived)
                {
                    result = pageToBeActived.Activate(_context);
                }

                // The target page is enabled once the old one let go, even if its own activation
                // failed.
                Pages[pageIndex].IsEnabled = true;
            }
            return result;
        }
        #endregion
    }
}
