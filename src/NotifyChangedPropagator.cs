/*
 * Forwards each memory store change notification to Target; its own RaisePropertyChanged does
 * nothing, and notifications are dropped while Target is null.
 */
using QuareFen.Configuration.Core;
using QuareFen.Configuration.Core.Diff;

namespace QuareFen.Configuration
{
	internal class NotifyChangedPropagator : INotifyChangedPropagator
	{
		public NotifyChangedPropagator(JsonMemoryStore sharedConfigStore)
		{
			sharedConfigStore.NotifyChanged += SharedConfigStore_PropertyChanged;
		}

		public INotifyChangedPropagator Target { get; set; }

		public void RaisePropertyChanged(NotifyChangedEventArgs eventArgs)
		{
		}

		private void SharedConfigStore_PropertyChanged(object sender, NotifyChangedEventArgs eventArgs)
		{
			Target?.RaisePropertyChanged(eventArgs);
		}
	}
}
