/*
 * Integer counterpart of the double option parameter, holding display text, int Min and Max bounds
 * and a profile setting name, each set once in the constructor.
 */
namespace Advisor.Core.Options
{
    public class AdviseOptionParameterInt : IAdviseOptionParameter
    {
        public string Desc { get; }

        public int Min { get; }

        public int Max { get; }

        public string ProfileSetting { get; }

        public AdviseOptionParameterInt(string desc, int min, int max, string profileSetting)
        {
            Desc = desc; Min = min; Max = max; ProfileSetting = profileSetting;
        }

    }
}
