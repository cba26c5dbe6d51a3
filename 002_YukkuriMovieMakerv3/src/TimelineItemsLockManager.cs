/*
 * Holds one lock flag per timeline layer, 80 entries that all start false. Any change to that list
 * is reported as a PropertyChanged for "LayerLocks", so bindings to the whole property see element
 * replacements such as LayerLocks[5] = true.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace YukkuriMovieMaker_v3
{
    public class TimelineItemsLockManager : INotifyPropertyChanged
    {
        private ObservableCollection<bool> layerLocks = new ObservableCollection<bool>();

        public ObservableCollection<bool> LayerLocks
        {
            get { return layerLocks; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public TimelineItemsLockManager()
        {
            for (int i = 0; i < 80; i++)
            {
                this.layerLocks.Add(false);
            }
            // Attached after the fill, so the initial 80 Adds raise no notifications.
            this.layerLocks.CollectionChanged += this.layerLocks_CollectionChanged;
        }

        void layerLocks_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged("LayerLocks");
        }
    }
}
