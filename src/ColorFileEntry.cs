/*
 * Holds a keyword and its value from a colour-definition file and raises PropertyChanged for Value
 * or Keyword only when a set changes the stored string.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DentalHelperLib
{
    /// <summary>
    /// One entry of a colour-definition file: the keyword and its value as written in the file.
    /// </summary>
    public class ColorFileEntry : INotifyPropertyChanged
    {
        private string _value;
        private string _keyword;

        /// <summary>
        /// Fields are set directly, so building an entry raises no PropertyChanged.
        /// </summary>
        public ColorFileEntry(string colorValueString, string keyword)
        {
            _value = colorValueString;
            _keyword = keyword;
        }

        public string Value
        {
            get { return _value; }
            set
            {
                // String equality compares content, so setting the same text again raises no
                // event.
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        public string Keyword
        {
            get { return _keyword; }
            set
            {
                if (_keyword != value)
                {
                    _keyword = value;
                    OnPropertyChanged(nameof(Keyword));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters pass the name; a call without one gets the caller's member name.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The clone starts with no subscribers, so its edits reach none of this entry's handlers.
        /// </summary>
        public ColorFileEntry Clone()
        {
            return new ColorFileEntry(Value, Keyword);
        }
    }
}
