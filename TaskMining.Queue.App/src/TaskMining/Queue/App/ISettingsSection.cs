/*
 * A group of settings with Reset, Restore and Store; only Store reports a Result.
 */
using TaskMining.Common;

namespace TaskMining.Queue.App
{
    public interface ISettingsSection
    {
        void Reset();

        void Restore();

        Result Store();
    }
}
