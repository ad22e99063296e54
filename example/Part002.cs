// Part 002: the relax performance-point helpers.
using osu.Game.Rulesets.Osu.Difficulty.Relax.DrarazoPpRelax;
using osuTK;
using static Example.Program;

namespace Example
{
    public static class Part002
    {
        public static void Run()
        {
            Console.WriteLine("== Part 002: relax helpers ==");

            // The three skill values, 100, 275 and 400, are each passed to the gate and the result
            // printed.
            foreach (double skill in new[] { 100.0, 275, 400 })
                Print("accuracy gate", $"RxAccuracyGate.Multiplier({skill})", RxAccuracyGate.Multiplier(skill));

            // Each circle size is looked up twice, first without the HR flag and then with it set
            // to true.
            foreach (float cs in new[] { 4f, 7f })
            {
                Print("CS gain", $"ReferenceCs({cs})", RxCsGain.ReferenceCs(cs));
                Print("CS gain", $"ReferenceCs({cs}, HR)", RxCsGain.ReferenceCs(cs, true));
            }

            Print("CS gain", "Diameter(CS 4)", RxCsGain.Diameter(4));
            // Weight and the 1.2 gain multiplier are printed for a low and a high reference value,
            // 500 and 2500. A gain below 1, 0.9, follows at 500 only.
            foreach (double referencePp in new[] { 500.0, 2500 })
            {
                Print("CS gain", $"Weight({referencePp})", RxCsGain.Weight(referencePp));
                Print("CS gain", $"Multiplier(gain 1.2, {referencePp})", RxCsGain.Multiplier(1.2, referencePp));
            }

            Print("CS gain", "Multiplier(gain 0.9, 500)", RxCsGain.Multiplier(0.9, 500));

            // Played CS 3 is below native 4 and played 5 is above it. Strength 0 repeats the first
            // case with no strength at all.
            Print("CS reduction", "Multiplier(native 4, played 3, default strength)", RxCsReduction.Multiplier(4, 3, RxCsReduction.DEFAULT_STRENGTH));
            Print("CS reduction", "Multiplier(native 4, played 5, default strength)", RxCsReduction.Multiplier(4, 5, RxCsReduction.DEFAULT_STRENGTH));
            Print("CS reduction", "Multiplier(native 4, played 3, strength 0)", RxCsReduction.Multiplier(4, 3, 0));

            // Section 0 (up to 1000 ms) holds a stream, 100 ms apart and 30 px apart; section 1 holds three jumps 300 ms apart.
            var hitObjects = new List<DrarazoPpRxCs.RxHitObject>();
            // Stream notes sit at 100 to 1000 ms with x from 130 to 400. The jumps at 1300, 1600
            // and 1900 ms alternate between x 50 and 450, 400 px apart.
            for (int i = 1; i <= 10; i++)
                hitObjects.Add(new DrarazoPpRxCs.RxHitObject { StartTime = i * 100, Position = new Vector2(100 + i * 30, 200) });
            for (int i = 0; i < 3; i++)
                hitObjects.Add(new DrarazoPpRxCs.RxHitObject { StartTime = 1300 + i * 300, Position = new Vector2(i % 2 == 0 ? 50 : 450, 300) });

            var beatmap = new DrarazoPpRxCs.RxBeatmap { HitObjects = hitObjects, CircleSize = 4 };
            // In section 0 the speed peak of 6 outweighs the aim peak of 2; in section 1 the aim
            // peak of 5 outweighs the speed peak of 1. FirstSectionEnd and SectionLength of 1000
            // place the jumps in section 1.
            var result = new DrarazoPpRxCs.RxNativePerformanceResult
            {
                PpAim = 200,
                PpSpeed = 300,
                Difficulty = new DrarazoPpRxCs.RxDifficultyAttributes
                {
                    AimSectionPeaks = new[] { 2f, 5f },
                    SpeedSectionPeaks = new[] { 6f, 1f },
                    SectionLength = 1000,
                    FirstSectionEnd = 1000,
                },
            };
            // One character per hit object, S for a note marked as stream and a dot otherwise, 13
            // characters in all.
            Print("section types", "StreamNotes", string.Join("", RxStreamMapNerf.StreamNotes(beatmap).Select(s => s ? 'S' : '.')));
            Print("section types", "StreamShare(stream section, jump section)", RxSectionTypes.StreamShare(beatmap, result));
            // The shares are formatted to four decimals. The all-zero input tests a total of zero.
            Print("section types", "SectionShares(3, 5, 5, 1)", string.Join(", ", RxSectionTypes.SectionShares(new[] { 3f, 5f, 5f, 1f }).Select(s => s.ToString("0.####"))));
            Print("section types", "SectionShares(0, 0, 0)", string.Join(", ", RxSectionTypes.SectionShares(new[] { 0f, 0f, 0f })));
        }
    }
}
