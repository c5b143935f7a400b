/*
 * Event data for a collection change: it carries the affected element and a
 * CollectionChangeAction, both settable after construction. The parameterless constructor leaves
 * Element null and Action at the enum's default value.
 */
using System;
using System.ComponentModel;

namespace DeployLX.Licensing.Limits
{
	internal class CollectionChangeArgs : EventArgs
	{
		private object _element;
		private CollectionChangeAction _action;

		public CollectionChangeArgs()
		{
		}

		public CollectionChangeArgs(CollectionChangeAction action, object element)
		{
			_element = element;
			_action = action;
		}

		public object Element
		{
			get
			{
				return _element;
			}
			set
			{
				_element = value;
			}
		}

		public CollectionChangeAction Action
		{
			get
			{
				return _action;
			}
			set
			{
				_action = value;
			}
		}
	}
}
