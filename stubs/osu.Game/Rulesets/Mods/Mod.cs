// Stand-in of the game's mods: an acronym and a type, with the speed and difficulty settings that the hooks read.
using osu.Framework.Bindables;

namespace osu.Game.Rulesets.Mods
{
    public enum ModType
    {
        DifficultyReduction,
        DifficultyIncrease,
        Conversion,
        Automation,
        Fun,
    }

    public class Mod
    {
        public Mod(string acronym, ModType type)
        {
            Acronym = acronym;
            Type = type;
        }

        public string Acronym { get; }

        public ModType Type { get; }

        /// <summary>
        /// Gives only the acronym; the game's Mod gives its name, then the acronym in brackets.
        /// </summary>
        public override string ToString() => Acronym;
    }

    public class ModDoubleTime : Mod
    {
        public ModDoubleTime()
            : this("DT")
        {
        }

        protected ModDoubleTime(string acronym)
            : base(acronym, ModType.DifficultyIncrease)
        {
        }

        public Bindable<double> SpeedChange { get; } = new Bindable<double>(1.5);
    }

    public class ModNightcore : ModDoubleTime
    {
        public ModNightcore()
            : base("NC")
        {
        }
    }

    public class ModHalfTime : Mod
    {
        public ModHalfTime()
            : base("HT", ModType.DifficultyReduction)
        {
        }

        public Bindable<double> SpeedChange { get; } = new Bindable<double>(0.75);
    }

    /// <summary>Each setting has no value until one is given.</summary>
    public class ModDifficultyAdjust : Mod
    {
        public ModDifficultyAdjust()
            : base("DA", ModType.Conversion)
        {
        }

        public Bindable<float?> CircleSize { get; } = new Bindable<float?>();

        public Bindable<float?> OverallDifficulty { get; } = new Bindable<float?>();

        public Bindable<float?> ApproachRate { get; } = new Bindable<float?>();

        public Bindable<float?> DrainRate { get; } = new Bindable<float?>();

        public BindableBool ExtendedLimits { get; } = new BindableBool();
    }
}
