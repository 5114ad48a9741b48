using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObmeTo
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the bindings of the windows.
    /// </summary>
    public class ViewModelNotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
