// Stand-in for the platform's DllMediaMan.MediaMan: the media manager, which here only accepts SystemMan's
// MEDIA_MAN input (the inherited AcceptInput) and starts and stops; SystemMan streams the media itself.
using CommonLib;
using CommonLib.IManager;

namespace DllMediaMan
{
    public class MediaMan : BaseMan
    {
        public MediaMan()
        {
            m_nManType = MAN_TYPE.MEDIA_MAN;
        }

        public void Release()
        {
            StopService();
            ClearInputSink();
        }

        public override int StartService()
        {
            return 0;
        }

        public override int StopService()
        {
            return 0;
        }
    }
}
