/*
 * Stores server or resource URIs as strings in order and converts them to and from a single string
 * separated by '|'. OnChanging passes each incoming element to Hashing.CheckAbsoluteUri before the
 * base handler runs.
 */
using System;
using System.Text;

namespace DeployLX.Licensing.Limits
{
	[Serializable()]
    internal sealed class UriCollection : WithEventsCollection
	{
        /// <summary>
        /// Uri Schemes that are allowed for remote connections.
        /// </summary>
        public static readonly string[] UrlSchemes = new string[] { "http", "https", "file", "ftp" } ;
        
        /// <summary>
        /// Uri Schemes that are allowed for local embedded Manifest resources.
        /// </summary>
        public static readonly string[] ResourceSchemes = new string[] { "http", "asmres", "licres", "https", "file", "ftp" } ;
		public UriCollection()
		{
		}

		

		[System.Runtime.CompilerServices.IndexerName("Item")]
		public string this[int index]
		{
			get { return InnerList[index] as string; }
			set { InnerList[index] = value; }
		}


		protected override void OnChanging(CollectionChangeArgs e) 
		{
			string uri = e.Element as string;
			Hashing.CheckAbsoluteUri(uri, true);
			base.OnChanging (e);
		}

		public int AddUri(string value)
		{
			return InnerList.Add(value);
		}

		public void AddUris(string[] values) 
		{
			if (values == null) return;
			foreach (string value in values) this.AddUri(value);
		}

		/// <summary>
		/// Empty or whitespace-only pieces are skipped, but kept pieces are added untrimmed.
		/// </summary>
		public void AddFromDelimited(string values) 
		{
			if (values == null || values.Length == 0) return;
			string[] v = values.Split(new char[] {'|'} );
			foreach (string str in v) 
			{
				if (str.Trim().Length > 0) AddUri(str);
			}
		}

		public void AddAll(UriCollection values) 
		{
			if (values == null) return;
			foreach (string value in values) this.AddUri(value);
		}

		public void InsertUri(int index, string value)
		{
			InnerList.Insert(index, value);
		}

		public void RemoveUri(string value)
		{
			InnerList.Remove(value);
		}

		public void CopyUrisTo(string[] array, int index)
		{
			InnerList.CopyTo(array, index);
		}

		public int IndexOfUri(string value)             
		{
			return InnerList.IndexOf(value);
		}

		public bool ContainsUri(string value)
		{
			return InnerList.Contains(value);
		}

		/// <summary>
		/// An empty collection yields null; two entries a and b yield a|b.
		/// </summary>
		public string ToDelimitedString() 
		{
			if (Count == 0) return null;
			StringBuilder result = new StringBuilder();
			foreach (string item in this) 
			{
				if (result.Length > 0) result.Append('|');
				result.Append(item);
			}
			return result.ToString();
		}

		/// <summary>
		/// Unlike AddFromDelimited, pieces are trimmed and passed to CheckAbsoluteUri before blank
		/// ones are dropped; returns null when no URI remains.
		/// </summary>
		public static UriCollection ParseUris(string data) 
		{
			if (data == null || data.Length == 0) return null;
			string[] list = data.Split(new char[] {'|'} );
			UriCollection urls = new UriCollection();
			string url;
			foreach (string s in list) 
			{
				url = s.Trim();
				Hashing.CheckAbsoluteUri(url, true);
				if (url.Length > 0) 
					urls.AddUri(url);
			}
			if (urls.Count == 0) return null;
			return urls;
		}

        /// <summary>
        /// Uses the delimited form, so an empty collection's ToString is null.
        /// </summary>
        public override string ToString()
        {
            return this.ToDelimitedString();
        }
	}
}
