/*
 * Lets the user pick keywords from an available list into a selected list, with both lists kept as
 * ListBoxItems whose content is a TextBlock holding the keyword text. The Keywords setter strips
 * each entry with KeywordRestriction and rebuilds the available list, leaving out anything already
 * selected. Keywords reach the selected list through SelectKeyword, which moves a matching
 * available item or creates a new one; the arrow buttons, double-clicks, the custom text box and
 * pasting all use these moves. Typing in the filter box hides non-matching available items and
 * highlights the matched parts of the rest.
 */
using DentalConfig;
using DentalConfig.Utils;
using DentalData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for KeywordEditControl.xaml
    /// </summary>
    public partial class KeywordEditControl : UserControl
    {
        private List<string> _keywords = new List<string>();
        private Run _HighlightTextformat;
        /// <summary>
        /// Matches runs of characters other than ASCII letters, digits, underscore, plus and minus;
        /// replacing matches with an empty string strips them, so "C# Dev" becomes "CDev".
        /// </summary>
        private Regex _keywordRestriction = new Regex(@"[^0-9a-zA-Z_\+\-]+");

        /// <summary>
        /// Raised only from the custom keyword button or Enter path, not when keywords arrive by
        /// paste or through SelectedKeywords.
        /// </summary>
        public event EventHandler<KeywordEventArgs> OnCustomKeywordAdded;

        public class KeywordEventArgs : EventArgs
        {
            public string keyword;
        }

        public KeywordEditControl()
        {
            InitializeComponent();

            Loaded += ConnectionIDsEditWindow_Loaded;
        }

        private void ConnectionIDsEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first makes the tree walk run once even if the control is loaded
            // again.
            Loaded -= ConnectionIDsEditWindow_Loaded;

            VisualTreeConfigurator.Walk(this);
        }

        public List<string> Keywords
        {
            get
            {
                return _keywords;
            }
            set
            {
                // A null value empties the current list instead of replacing it.
                if (value != null)
                    _keywords = value;
                else
                    _keywords.Clear();

                // ToList builds a new list, so the list passed in is not changed; entries that
                // become blank after stripping are dropped.
                _keywords = _keywords.Select(s => KeywordRestriction.Replace(s, string.Empty)).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

                InitKeywordList();
            }
        }

        public List<string> SelectedKeywords
        {
            get
            {
                // Every item is assumed to be a ListBoxItem with TextBlock content; the texts come
                // back in display order.
                return listSelected.Items.Cast<ListBoxItem>().Select(item => (item.Content as TextBlock).Text).ToList();
            }
            set
            {
                // Adds to the current selection without clearing it; each value is stripped and
                // then goes through SelectKeyword, so blanks and case-insensitive duplicates are
                // skipped.
                foreach (String str in value)
                {
                    SelectKeyword(KeywordRestriction.Replace(str, string.Empty));
                }
            }
        }

        public List<string> AllKeywords
        {
            get
            {
                // Selected texts come first, then available ones, including items the filter has
                // hidden.
                var res = listSelected.Items.Cast<ListBoxItem>().Select(item => (item.Content as TextBlock).Text).ToList();
                res.AddRange(listKeywords.Items.Cast<ListBoxItem>().Select(item => (item.Content as TextBlock).Text).ToList());
                return res;
            }
        }

        public Run HighlightTextformat
        {
            get
            {
                if(_HighlightTextformat== null)
                    _HighlightTextformat = new Run() { FontWeight = FontWeights.Bold };
                return _HighlightTextformat;
            }
        }

        public Regex KeywordRestriction
        {
            get
            {
                return _keywordRestriction;
            }
            set
            {
                _keywordRestriction = value;
                if (SelectedKeywords != null && SelectedKeywords.Count > 0)
                {
                    // The getter builds a fresh list on each call, so the filtered copy has to be
                    // written back through the setter.
                    List<string> list = SelectedKeywords;
                    StringListUtils.WhitelistFilter(ref list, _keywordRestriction);
                    SelectedKeywords = list;
                }
                if (Keywords != null && Keywords.Count > 0)
                {
                    List<string> list = Keywords;
                    StringListUtils.WhitelistFilter(ref list, _keywordRestriction);
                    Keywords = list;
                    InitKeywordList();
                }
            }
        }

        private void btnLeftOrRightClick(object sender, RoutedEventArgs e)
        {
            // btnLeft moves items from the available list to the selected list; any other sender
            // moves them the other way.
            ListBox sourceList = sender == btnLeft ? listKeywords : listSelected;
            ListBox destList = sender == btnLeft ? listSelected : listKeywords;

            // The selection is copied first because removing items changes SelectedItems while it
            // would still be enumerated.
            object[] items = new object[sourceList.SelectedItems.Count];
            sourceList.SelectedItems.CopyTo(items, 0);
            foreach (object item in items)
            {
                sourceList.Items.Remove(item);
                destList.Items.Add(item);
            }
            SortList(destList);

            // Items returned to the available list get visibility and highlighting from the
            // current filter text; the null event args are not read by filterChanged.
            if (destList == listKeywords)
            {
                filterChanged(txtFilter, null);
            }
        }

        private void filterChanged(object sender, TextChangedEventArgs e)
        {
            string filter = (sender as TextBox).Text;
            bool filterIsEmpty = string.IsNullOrWhiteSpace(filter);
            // The escaped filter sits in a capture group so Regex.Split keeps matched pieces in
            // its output, e.g. filter "an" on "Banana" gives "B", "an", "", "an", "a", matched
            // case-insensitively.
            Regex searchRegex = new Regex("(" + Regex.Escape(filter) + ")", RegexOptions.IgnoreCase);
            foreach (ListBoxItem item in listKeywords.Items)
            {
                TextBlock txtBlock = item.Content as TextBlock;
                string value = txtBlock.Text;

                // A whitespace-only filter counts as empty: every item is shown again and its text
                // is rebuilt as one plain inline, removing earlier highlights.
                if (filterIsEmpty)
                {
                    //reset item in list
                    item.Visibility = Visibility.Visible;
                    txtBlock.Inlines.Clear();
                    txtBlock.Inlines.Add(value);
                }
                else if (searchRegex.IsMatch(value))
                {
                    item.Visibility = Visibility.Visible;
                    //value is part of searched word
                    string[] splits = searchRegex.Split(txtBlock.Text);
                    txtBlock.Inlines.Clear();
                    foreach (string split in splits)
                    {
                        // Captured pieces match the filter again, so they become bold runs with a
                        // background; the pieces between matches are added as plain text.
                        if (searchRegex.Match(split).Success)
                        {
                            Run hl = new Run(split);
                            hl.FontWeight = FontWeights.Bold;
                            // The highlight colour comes from the colour configuration, with the
                            // given HTML colour as the fallback; it is looked up again for each
                            // matched piece.
                            System.Windows.Media.Color Color = ColorUtil.ToWPFColor(Config.ColorParams.GetColor("KeywordEditControlFilterHighlight", System.Drawing.ColorTranslator.FromHtml("#ee895f")));
                            hl.Background = new SolidColorBrush(Color);
                            txtBlock.Inlines.Add(hl);
                        }
                        else
                        {
                            txtBlock.Inlines.Add(split);
                        }
                    }
                }
                else
                {
                    //value is not part of searched word
                    item.Visibility = Visibility.Collapsed;
                }
            }
            listKeywords.UpdateLayout();
        }

        private void item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem senderItem = sender as ListBoxItem;
            // Membership in the available list decides the direction; any other item is treated as
            // selected and moved back.
            bool senderIsKeyword = listKeywords.Items.Contains(sender);

            ListBox sourceList = senderIsKeyword ? listKeywords : listSelected;
            ListBox destList = senderIsKeyword ? listSelected : listKeywords;

            sourceList.Items.Remove(senderItem);
            destList.Items.Add(senderItem);
            // Only the destination list is re-sorted; the source keeps its order.
            SortList(destList);

            if (destList == listKeywords)
            {
                filterChanged(txtFilter, null);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtboxCustom.Text))
            {
                return;
            }
            // The length before stripping shows whether characters were removed: "C#" becomes "C",
            // 2 versus 1, which selects the "special" message below.
            int lenBefore = txtboxCustom.Text.Length;
            string textToSet = KeywordRestriction.Replace(txtboxCustom.Text, string.Empty);
            // Fails when the stripped text is blank or already selected; "#" strips to "", so the
            // box is emptied and the special message appears.
            if (SelectKeyword(textToSet))
            {
                txtboxCustom.Text = string.Empty;
                if (OnCustomKeywordAdded != null)
                {
                    OnCustomKeywordAdded(this, new KeywordEventArgs() { keyword = textToSet });
                }
            }
            else
            {
                if (lenBefore != textToSet.Length)
                {
                    txtboxCustom.Text = textToSet;
                    MessageBox.Show(Config.Translation["KeywordEditControl.ErrorAlreadySelectedSpecial"]);
                }
                else
                    MessageBox.Show(Config.Translation["KeywordEditControl.ErrorAlreadySelected"]);
            }
        }

        private void txtboxCustom_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter reuses the button handler, which ignores its null arguments.
                Button_Click(null, null);
            }
        }

        private void listSelected_KeyDown(object sender, KeyEventArgs e)
        {
            ListBox ListParent = sender as ListBox;
            bool IsCtrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            // Copy Listview value
            if (IsCtrl && e.Key == Key.C && ListParent.SelectedItem != null)
            {
                // Copies every selected item's text joined by new lines; the SelectedItem check
                // guarantees Aggregate gets at least one element.
                Clipboard.SetText(ListParent.SelectedItems.Cast<ListBoxItem>().Select(item => (item.Content as TextBlock).Text).Aggregate((a, b) => a + Environment.NewLine + b));
                e.Handled = true;
            }

            //Paste from clipboard
            if (IsCtrl && e.Key == Key.V)
            {
                // Each clipboard line, stripped of disallowed characters, is taken as one keyword.
                // Blank lines and keywords that are already selected are rejected by SelectKeyword.
                using (StringReader reader = new StringReader(Clipboard.GetText()))
                {
                    string textToAdd = null;
                    // loop thru each line
                    while ((textToAdd = reader.ReadLine()) != null)
                    {
                        SelectKeyword(KeywordRestriction.Replace(textToAdd, string.Empty));
                    }
                }
                e.Handled = true;
            }
        }

        private void SortList(ListBox listBox)
        {
            // The sorted order is built with ToList before Items is cleared, because the query
            // reads Items lazily.
            var sortedItems = listBox.Items.Cast<ListBoxItem>().OrderBy(item => (item.Content as TextBlock).Text).ToList();
            listBox.Items.Clear();
            foreach (ListBoxItem item in sortedItems)
                listBox.Items.Add(item);
        }

        private void InitKeywordList()
        {
            listKeywords.Items.Clear();
            // Sorts the backing list in place, so the list returned by Keywords is sorted too.
            _keywords.Sort();
            foreach (string keyword in _keywords)
            {
                // Keywords already selected, compared case-insensitively, are left out so a
                // keyword never appears in both lists.
                if(!IsSelected(keyword))
                {
                    AddKeyword(listKeywords, keyword);
                }
            }
        }

        private void AddKeyword(ListBox list, string keyword)
        {
            ListBoxItem item = new ListBoxItem();
            item.Content = new TextBlock() { Text = keyword };
            // Items keep this handler when they move between lists, so double-clicking works in
            // either list.
            item.MouseDoubleClick += item_MouseDoubleClick;
            list.Items.Add(item);
        }

        /// <summary>
        /// Returns true only when the keyword ends up newly selected; blank text or a
        /// case-insensitive duplicate returns false.
        /// </summary>
        public bool SelectKeyword(string keyword)
        {
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // is keyword already selected?
                if (!IsSelected(keyword))
                {
                    // Compares case-insensitively and also finds items the filter has hidden; only
                    // the first match is moved, keeping its own casing, so selecting "csharp" when
                    // "CSharp" is available selects "CSharp".
                    List<ListBoxItem> existingKeywords = listKeywords.Items.Cast<ListBoxItem>().Where(item => string.Compare((item.Content as TextBlock).Text, keyword, true) == 0).ToList();
                    if (existingKeywords.Count() == 0)
                    {
                        // if the keyword was irrelevant hitherto, simply add it to the selected keywords
                        AddKeyword(listSelected, keyword);
                    }
                    else
                    {
                        // keyword may already stand in keyword list
                        existingKeywords[0].Visibility = Visibility.Visible;
                        listKeywords.Items.Remove(existingKeywords[0]);
                        listSelected.Items.Add(existingKeywords[0]);
                    }
                    return true;
                }
            }
            return false;
        }

        private bool IsSelected(string keyword)
        {
            // Compares case-insensitively through StringCompareInsensitive, so "Foo" counts as
            // selected when "foo" is.
            return listSelected.Items.Cast<ListBoxItem>().Select(item => (item.Content as TextBlock).Text).Contains(keyword, new StringCompareInsensitive());
        }

        private class StringCompareInsensitive : IEqualityComparer<string>
        {
            public bool Equals(string str1, string str2)
            {
                return String.Compare(str1, str2, true) == 0;
            }

            public int GetHashCode(string obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}
