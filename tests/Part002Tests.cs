/*
 * Tests the relax performance helpers: an accuracy gate, circle-size gain and reduction
 * multipliers, splitting speed peaks into per-section shares, and finding stream notes. The
 * beatmap helper puts objects at the given times 40 px apart on one line with CS 4, so spacing is
 * the same everywhere and only timing varies.
 */
using osu.Game.Rulesets.Osu.Difficulty.Relax.DrarazoPpRelax;
using osuTK;

namespace Tests
{
    public class Part002Tests
    {
        private static DrarazoPpRxCs.RxBeatmap beatmap(params double[] times) => new DrarazoPpRxCs.RxBeatmap
        {
            CircleSize = 4,
            HitObjects = times.Select((t, i) => new DrarazoPpRxCs.RxHitObject { StartTime = t, Position = new Vector2(i * 40, 0) }).ToList(),
        };

        [Fact]
        public void AccuracyGateRisesFromFloorToFull()
        {
            // The gate rises from 0.15 at 200 to 1 at 350; 275, midway, gives 0.575, halfway
            // between the two.
            Assert.Equal(0.15, RxAccuracyGate.Multiplier(200));
            Assert.Equal(0.575, RxAccuracyGate.Multiplier(275), 6);
            Assert.Equal(1, RxAccuracyGate.Multiplier(350));
        }

        [Fact]
        public void CsGainReferenceDiameterAndMultiplier()
        {
            // Without Hard Rock, CS 7 maps to a reference of 5.
            Assert.Equal(5f, RxCsGain.ReferenceCs(7));
            // Hard Rock multiplies CS by 1.3: 4 gives 5.2, 7 gives 9.1, and 9 gives 11.7 before
            // the cap.
            Assert.Equal(5.2f, RxCsGain.ReferenceCs(4, true), 4);
            // Hard Rock applies to the native CS, capped at 10
            Assert.Equal(9.1f, RxCsGain.ReferenceCs(7, true), 4);
            Assert.Equal(10f, RxCsGain.ReferenceCs(9, true));
            // CS 4 has radius 54.4 − 4.48×4 = 36.48, so its diameter is 72.96.
            Assert.Equal(72.96, RxCsGain.Diameter(4), 3);
            // A ratio above 1 at 500 is divided out; at 2500, or with a ratio of 0.9 or NaN, the
            // multiplier is 1.
            Assert.Equal(1 / 1.2, RxCsGain.Multiplier(1.2, 500), 9);
            Assert.Equal(1, RxCsGain.Multiplier(1.2, 2500));
            Assert.Equal(1, RxCsGain.Multiplier(0.9, 500));
            Assert.Equal(1, RxCsGain.Multiplier(double.NaN, 500));
        }

        [Fact]
        public void CsReductionPenalisesOnlySmallerCs()
        {
            // Radii are 36.48 for CS 4 and 40.96 for CS 3; when the second CS is lower the
            // multiplier is their ratio raised to the exponent, while a higher second CS or an
            // exponent of 0 gives 1.
            Assert.Equal(Math.Pow(36.48 / 40.96, 1.6), RxCsReduction.Multiplier(4, 3, 1.6), 9);
            Assert.Equal(1, RxCsReduction.Multiplier(4, 5, 1.6));
            Assert.Equal(1, RxCsReduction.Multiplier(4, 3, 0));
        }

        [Fact]
        public void StreamShareWeighsSectionsByTheirStreams()
        {
            // section 0 (up to 1000 ms): ten objects 100 ms apart; section 1: three objects 300 ms apart
            var map = beatmap(100, 200, 300, 400, 500, 600, 700, 800, 900, 1000, 1300, 1600, 1900);
            DrarazoPpRxCs.RxNativePerformanceResult result(float[] speedPeaks) => new DrarazoPpRxCs.RxNativePerformanceResult
            {
                PpSpeed = 100,
                Difficulty = new DrarazoPpRxCs.RxDifficultyAttributes { SpeedSectionPeaks = speedPeaks, SectionLength = 1000, FirstSectionEnd = 1000 },
            };

            // All speed peak in section 0, whose ten objects are 100 ms apart, gives a share of
            // 0.9; all in section 1, with 300 ms gaps, gives 0; no peaks at all gives 0.
            Assert.Equal(0.9, RxSectionTypes.StreamShare(map, result(new[] { 1f, 0f })), 9);
            Assert.Equal(0, RxSectionTypes.StreamShare(map, result(new[] { 0f, 1f })));
            Assert.Equal(0, RxSectionTypes.StreamShare(map, result(Array.Empty<float>())));
        }

        [Fact]
        public void SectionSharesSplitTiesAndKeepZeros()
        {
            // Worked: sorted peaks 5, 5, 3, 1 take weights 1, 0.9, 0.81, 0.729; the tied 5s split
            // 1.9 evenly, 0.95 each, so each gets 4.75 over the weighted total 12.659.
            double[] shares = RxSectionTypes.SectionShares(new[] { 3f, 5f, 5f, 1f });
            Assert.Equal(shares[1], shares[2]);
            Assert.Equal(5 * 0.95 / (3 * 0.81 + 5 * 1.9 + 0.729), shares[1], 6);
            Assert.Equal(1, shares.Sum(), 9);
            // All-zero peaks give all-zero shares rather than dividing by zero.
            Assert.Equal(new double[3], RxSectionTypes.SectionShares(new float[3]));
        }

        [Fact]
        public void StreamNotesNeedFiveCloseObjects()
        {
            // Gaps are 500, 125, 125, 100, 100 and 550 ms: objects 1 to 5 make a run of five close
            // objects, and the 500 and 550 ms gaps leave the two ends out.
            Assert.Equal(new[] { false, true, true, true, true, true, false }, RxStreamMapNerf.StreamNotes(beatmap(0, 500, 625, 750, 850, 950, 1500)));
            // Four close objects are too few, and 200 ms gaps are not close.
            Assert.All(RxStreamMapNerf.StreamNotes(beatmap(0, 100, 200, 300, 900)), Assert.False);
            Assert.All(RxStreamMapNerf.StreamNotes(beatmap(0, 200, 400, 600, 800, 1000)), Assert.False);
        }
    }
}
