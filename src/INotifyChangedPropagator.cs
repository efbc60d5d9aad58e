namespace QuareFen.Configuration
{
    /// <summary>
    /// Takes a change of the memory store to the proxies below the receiver.
    /// </summary>
    internal interface INotifyChangedPropagator
    {
        void RaisePropertyChanged(NotifyChangedEventArgs args);
    }
}
