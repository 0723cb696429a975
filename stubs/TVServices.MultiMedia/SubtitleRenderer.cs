// Stand-in for the TV engine's subtitle and closed caption renderers: they draw blank frames in the
// clear colour.
using System.Drawing;
using TVServices.MultiMedia;

namespace WinTVPublic.Internal
{
    public abstract class SubtitleRenderer
    {
        private Color clear;

        protected SubtitleRenderer(Color clear)
        {
            this.clear = clear;
        }

        public Image GetImage()
        {
            Bitmap frame = new Bitmap(720, 576);
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.Clear(clear);
            }
            return frame;
        }
    }

    public class DVBSubtitleRenderer : SubtitleRenderer
    {
        public DVBSubtitleRenderer(LiveTVController controller, int pid, Color clear) : base(clear)
        {
        }
    }

    public class CCSubtitleRenderer : SubtitleRenderer
    {
        public CCSubtitleRenderer(LiveTVController controller, Color clear) : base(clear)
        {
        }
    }
}
