using System;
using System.Collections;
using System.ComponentModel;

namespace DeployLX.Licensing.Limits
{
	/// <summary>
	/// Tells which property of which object changed. For a change inside a collection it also
	/// carries the element and the action. Chain holds the objects the change was passed through.
	/// </summary>
	internal class ComponentChangedArgs : EventArgs
	{
		private readonly string _propertyName;
		private readonly object _sender;
		private readonly object _element;
		private readonly CollectionChangeAction _action;
		private readonly Stack _chain = new Stack();

		public ComponentChangedArgs(string propertyName, object sender)
		{
			_propertyName = propertyName;
			_sender = sender;
			_action = CollectionChangeAction.Refresh;
		}

		public ComponentChangedArgs(string propertyName, object sender, object element, CollectionChangeAction action)
		{
			_propertyName = propertyName;
			_sender = sender;
			_element = element;
			_action = action;
		}

		public string PropertyName
		{
			get { return _propertyName; }
		}

		public object Sender
		{
			get { return _sender; }
		}

		public object Element
		{
			get { return _element; }
		}

		public CollectionChangeAction Action
		{
			get { return _action; }
		}

		public Stack Chain
		{
			get { return _chain; }
		}
	}
}
