/*
 * Defines two small subclasses that record the hooks of ViewModelWithModel and
 * SelectionViewModelBase. Tests then check load and unload order, property notifications, and when
 * a selection is kept or dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// The view-model bases that the processor pages derive from.
    /// </summary>
    public class ViewModelTests
    {
        /// <summary>
        /// Text reads ModelInternal, so seeing it raised shows that a load notifies every property,
        /// not just Model.
        /// </summary>
        private class Page : ViewModelWithModel<string>
        {
            public List<string> Unloaded { get; } = new List<string>();

            public string Text => ModelInternal;

            protected override void OnModelUnloaded(string oldModel)
            {
                Unloaded.Add(oldModel);
            }
        }

        /// <summary>
        /// Enabled drives IsSelectionEnabled, Items is what a rebuild returns, and Changes counts
        /// selection notifications.
        /// </summary>
        private class Choice : SelectionViewModelBase<string>
        {
            public bool Enabled = true;
            public IReadOnlyCollection<string> Items;
            public int Changes;

            public override bool IsSelectionEnabled => Enabled;

            public void Rebuild() => CreateSelectables();

            protected override IReadOnlyCollection<string> OnCreateSelectables() => Items;

            protected override void OnSelectionChanged() => Changes++;
        }

        [Fact]
        public void LoadingAPageUnloadsTheOldModelAndRaisesEveryProperty()
        {
            var page = new Page();
            var raised = new List<string>();
            page.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            // The second Load unloads "first", and the first Unload unloads "second". The repeated
            // Unload unloads nothing more. Load takes any object, and 42 is not a string, so it
            // throws InvalidOperationException.
            page.Load("first");
            page.Load("second");
            page.Unload();
            page.Unload();

            Assert.Equal("second", page.Model);
            Assert.Equal(new[] { "first", "second" }, page.Unloaded);
            Assert.Contains("Text", raised);
            Assert.Throws<InvalidOperationException>(() => new Page().Load(42));
        }

        [Fact]
        public void SelectionIsIgnoredWhileDisabledAndClearedOnRebuild()
        {
            var choice = new Choice { Items = new[] { "a", "b" } };
            choice.Rebuild();

            choice.SelectedItem = "b";
            choice.Enabled = false;
            // While disabled, the assignment is ignored and "b" stays selected.
            choice.SelectedItem = "a";
            Assert.Equal("b", choice.SelectedItem);

            choice.Enabled = true;
            choice.Items = null;
            // Rebuilding from null gives empty Selectables and clears the selection. Changes is 2:
            // one for choosing "b" and one for this clearing.
            choice.Rebuild();

            Assert.Null(choice.SelectedItem);
            Assert.Empty(choice.Selectables);
            Assert.Equal(2, choice.Changes);

            // 5 is neither a string nor among the empty Selectables, so the selection stays null.
            choice.SelectedItem = 5;
            Assert.Null(choice.SelectedItem);
        }
    }
}
