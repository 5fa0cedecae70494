/*
 * Gives access to settings: call Initialize first, then fetch each section by its type.
 */
using TaskMining.Common;

namespace TaskMining.Queue.App
{
    internal interface IAppSettingsService
    {
        Result Initialize();

        TSettingsSection GetSection<TSettingsSection>()
            where TSettingsSection : ISettingsSection;
    }
}
