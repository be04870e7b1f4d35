using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Data;

namespace BQList
{
    /// <summary>
    /// One row of the quote grid: the latest value of each field received for a topic.
    /// </summary>
    public class BQData : INotifyPropertyChanged
    {
        private readonly Dictionary<string, string> mValues = new Dictionary<string, string>();

        public event PropertyChangedEventHandler PropertyChanged;

        public string this[string field]
        {
            get
            {
                lock (mValues)
                {
                    return mValues.TryGetValue(field, out string value) ? value : App.DEFAULT_FIELD_VAL;
                }
            }
            set
            {
                lock (mValues)
                {
                    mValues[field] = value;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
            }
        }
    }
}
