// Stand-in for the platform's DllDataMan.DataMan: the data manager, which here only accepts SystemMan's
// DATA_MAN input (the inherited AcceptInput) and starts and stops.
using CommonLib;
using CommonLib.IManager;

namespace DllDataMan
{
    public class DataMan : BaseMan
    {
        public DataMan()
        {
            m_nManType = MAN_TYPE.DATA_MAN;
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
