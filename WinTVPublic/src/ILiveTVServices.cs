/*
 * Declares the operations on a running live TV session: transport control, channel switching,
 * recording, volume, mute and balance, captions, aspect ratio, signal readings, and listing and
 * picking subtitle and audio streams.
 */
using System;
using TVServices.Core;

namespace WinTVPublic
{
    public interface ILiveTVServices
    {
        void Pause_C();
        void Play_C();
        void Stop_C();
        /// <summary>
        /// only called when the user is watching TV
        /// </summary>
        int Tick_C();

        void WindowResized_C();
        void ShowClosedCaptions_C();
        void HideClosedCaptions_C();

        int SwitchToChannel_C(IChannel channel);
        int  StartRecording_C(IntPtr bstrFilename);
        void StopRecording_C();

        void SetVolume_C(int percent);
        int GetVolume_C();

        void SetMute_C(bool mute);
        int IsMuted_C();

        /// <summary>
        /// allows panning
        /// </summary>
        void SetBalance_C(int lBalance);

        /// <summary>
        /// returns: 1=has sig, 0=no sig
        /// </summary>
        int HasSignal_C();

        void SetAspectRatioMode_C(AspectRatioMode aspectRatioMode);

        AspectRatioMode GetAspectRatioMode_C();

        int GetSignalQuality_C();

        int GetSignalStrength_C();

        /// <summary>
        /// The count bounds the index passed to GetSubtitleStream_C and SelectSubtitleStream_C, and
        /// the audio methods below follow the same count, get and select pattern.
        /// </summary>
        int GetSubtitleStreamCount_C();

        SubtitleDescriptor GetSubtitleStream_C(int index);

        void SelectSubtitleStream_C(int index);

        int GetAudioStreamCount_C();

        AudioDescriptor GetAudioStream_C(int index);

        void SelectAudioStream_C(int index);

    }
}
