/*
 * CPU throttling modes; Default is zero, so an unset value means Default.
 */
namespace TaskMining.Queue.App.ResourcesManagement
{
    public enum ThrottlingControlMode
    {
        Default = 0,
        Auto1,
        Auto2,
        Disabled
    }
}
