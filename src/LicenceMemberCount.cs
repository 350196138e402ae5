/*
 * Wraps a licence member limit: a positive count becomes MaxCount, while zero or less leaves it
 * null, so IsLimited is false.
 */
namespace Mivolix.PrintAdmin.Licence
{
    public class LicenceMemberCount
    {
        public LicenceMemberCount(int maxCount)
        {
            if (0 < maxCount)
            {
                MaxCount = maxCount;
            }
        }

        public bool IsLimited
        {
            get { return (MaxCount.HasValue); }
        }

        public int? MaxCount { get; private set; }
    }
}
