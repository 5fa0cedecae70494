/*
 * Exactly four instances exist, one for each ThrottlingControlMode, because the constructor is
 * private. Code can therefore compare these tags by reference and read the mode back from Mode.
 */
namespace TaskMining.Queue.App.ResourcesManagement
{
    internal sealed class ThrottlingControlItemTag
    {
        public static readonly ThrottlingControlItemTag Default = new ThrottlingControlItemTag(ThrottlingControlMode.Default);
        public static readonly ThrottlingControlItemTag Auto1 = new ThrottlingControlItemTag(ThrottlingControlMode.Auto1);
        public static readonly ThrottlingControlItemTag Auto2 = new ThrottlingControlItemTag(ThrottlingControlMode.Auto2);
        public static readonly ThrottlingControlItemTag Disabled = new ThrottlingControlItemTag(ThrottlingControlMode.Disabled);

        public ThrottlingControlMode Mode { get; }

        private ThrottlingControlItemTag(ThrottlingControlMode mode)
        {
            Mode = mode;
        }
    }
}
