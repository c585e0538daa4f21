// Stand-in for the platform's XTile view-mode types used when a fisheye camera is backed up.
namespace XTile
{
    public enum FISHEYE_VIEWMODE_TYPE_SEC
    {
        NONE
    }
}
