/*
 * Carries the changed property's path as a stack of names and a collection action, which keeps its
 * default when the one-argument constructor is used.
 */
using System;
using System.Collections.Generic;

namespace QuareFen.Configuration
{
	public class NotifyChangedEventArgs
	{
		public NotifyChangedEventArgs(Stack<string> path, NotifyItemCollectionChangedAction action)
		{
			this.Path = path;
			this.Action = action;
		}

		public NotifyChangedEventArgs(Stack<string> path)
		{
			this.Path = path;
		}

		public Stack<string> Path { get; }
		public NotifyItemCollectionChangedAction Action { get; }
	}
}
