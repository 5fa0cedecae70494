/*
 * Settings section that holds the chosen CPU throttling mode.
 */
using TaskMining.Queue.App.ResourcesManagement;

namespace TaskMining.Queue.App
{
    public interface IAppSettings : ISettingsSection
    {
        ThrottlingControlMode ThrottlingControlMode { get; set; }
    }
}
