using System.Collections;
using System.Resources;
using Jigfdt.Fdt100;

namespace CyleNor
{
	/// <summary>
	/// Base of a communication DTM's channels. What a channel does on connection results and
	/// aborts, and what it loads and saves with the DTM, is the DTM's own.
	/// </summary>
	public abstract class CWChannel : IFdtChannel
	{
		private string _ChannelName;

		protected CWChannel(string channelName)
		{
			_ChannelName = channelName;
		}

		public string ChannelName
		{
			get { return _ChannelName; }
		}

		public abstract void ConnectionResult(bool bConnected);
		public abstract void AbortAllCommLinks();
		public abstract void Release();
		public abstract void Load(Hashtable dict);
		public abstract void Save(ResXResourceWriter xmlres);
	}
}
