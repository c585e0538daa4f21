using SBCommonLib;

namespace ScheduleBackupControl
{
    public delegate void DeleSBCallBack(SBRequest m_lstLogUnit);

}
