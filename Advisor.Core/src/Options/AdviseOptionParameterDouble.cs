/*
 * Read-only description of a double-valued option parameter: display text, Min and Max bounds and
 * a profile setting name, each set once by the constructor.
 */
namespace Advisor.Core.Options
{
    public class AdviseOptionParameterDouble : IAdviseOptionParameter
    {
        public string Desc { get; }

        public double Min { get; }

        public double Max { get; }

        public string ProfileSetting { get; }

        public AdviseOptionParameterDouble(string desc, double min, double max, string profileSetting)
        {
            Desc = desc; Min = min; Max = max; ProfileSetting = profileSetting;
        }
    }

}
