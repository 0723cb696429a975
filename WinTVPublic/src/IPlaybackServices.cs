namespace WinTVPublic
{
	/// <summary>
	/// COM face of PlaybackServices: the player of one recorded file in one window.
	/// </summary>
	public interface IPlaybackServices
	{
		void Pause_C();
		void Play_C();
		void Stop_C();
		int Tick_C();
		double GetDuration_C();
		double GetPosition_C();
		void SetPosition_C(double position);
	}
}
