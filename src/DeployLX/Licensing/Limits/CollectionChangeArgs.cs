using System;
using System.ComponentModel;

namespace DeployLX.Licensing.Limits
{
	internal class CollectionChangeArgs : EventArgs
	{
		private object adq;
		private CollectionChangeAction adr;

		public CollectionChangeArgs()
		{
		}

		public CollectionChangeArgs(CollectionChangeAction c, object e)
		{
			adq = e;
			adr = c;
		}

		public object Element
		{
			get
			{
				return adq;
			}
			set
			{
				adq = value;
			}
		}

		public CollectionChangeAction Action
		{
			get
			{
				return adr;
			}
			set
			{
				adr = value;
			}
		}
	}
}
