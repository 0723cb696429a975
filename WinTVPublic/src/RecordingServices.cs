using System;
using TVServices.Core;
using TVServices.MultiMedia;
using MultiMediaServiceFactory = TVServices.MultiMedia.ServiceFactory;

namespace WinTVPublic
{
	/// <summary>
	/// Records one channel into one file on a controller with no window.
	/// </summary>
	public class RecordingServices
	{
		private LiveTVController controller;
		private Channel channel;
		private string filename;
		private string thumbnailFileBaseName;

		public RecordingServices(Channel channel, string filename, string thumbnailFileBaseName)
		{
			this.channel = channel;
			this.filename = filename;
			this.thumbnailFileBaseName = thumbnailFileBaseName;
		}

		/// <summary>
		/// False, with the controller released, when the channel cannot be tuned.
		/// </summary>
		public bool StartRecording()
		{
			controller = MultiMediaServiceFactory.GetInstance(IntPtr.Zero).GetLiveTVController(IntPtr.Zero, channel);
			if (!controller.StartLiveTV(channel, false))
			{
				controller.Stop();
				controller = null;
				return false;
			}
			controller.StartRecording(filename);
			return true;
		}

		public void StopRecording()
		{
			if (controller != null)
			{
				controller.StopRecording();
				controller.Stop();
				controller = null;
			}
		}
	}
}
