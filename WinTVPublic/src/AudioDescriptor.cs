namespace WinTVPublic
{
	/// <summary>
	/// Pairs a display label with the stream's XML; SelectAudio reads the PID from the XML.
	/// </summary>
	public class AudioDescriptor
	{
		private string description;
		private string xml;

		public AudioDescriptor(string description, string xml)
		{
			this.description = description;
			this.xml = xml;
		}

		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		public string Xml
		{
			get
			{
				return this.xml;
			}
			set
			{
				this.xml = value;
			}
		}
	}
}
