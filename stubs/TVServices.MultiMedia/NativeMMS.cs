// Stand-in for the TV engine's native interfaces that the public layer casts a live controller to.
namespace NativeMMS
{
    public interface IVolumeControl
    {
        void SetMute(bool mute);
        void SetVolume(int percent);
    }

    public interface ITeletextData
    {
        byte[] GetTeletextPageData(int page, int subPage, out int language, out int lastMagPage, out int maxSubPage);
    }
}
