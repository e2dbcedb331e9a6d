/*
 * Base for the app's view models. SetProperty writes a backing field and raises PropertyChanged
 * only when the value really changes. IsNotBusy is kept as the opposite of IsBusy. Subclasses call
 * either SetProperty or OnPropertyChanged with an explicit name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Renvedor.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private bool isBusy = false;
        private bool isNotBusy = true;
        private string title = string.Empty;

        public bool IsBusy
        {
            get { return isBusy; }
            // Setting IsBusy also sets IsNotBusy, so the two always hold opposite values.
            set { SetProperty(ref isBusy, value); IsNotBusy = !value; }
        }

        public bool IsNotBusy
        {
            get { return isNotBusy; }
            private set { SetProperty(ref isNotBusy, value); }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                SetProperty(ref title, value);
            }
        }

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "", Action onChanged = null)
        {
            // Equal values return false and raise nothing, and onChanged runs before
            // PropertyChanged.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
