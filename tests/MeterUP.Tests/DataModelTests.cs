/*
 * Checks the in-memory sample stores with fixed numbers. It covers how onlineDat scales pushed
 * samples, what it does when full with and without EnableCover, and what happens after samp_ms
 * changes. It also checks how CSV_Info clamps a selected index range and derives samp_span from
 * it. Each test calls Release at its end.
 */
using Xunit;

namespace MeterUP.Tests
{
    public unsafe class DataModelTests
    {
        [Fact]
        public void Online_store_scales_samples()
        {
            var online = new onlineDat(0);
            online.samp_ms = 10;
            online.push(5.123f, -1.5f, 25.4f);
            online.push(0.5f, 0.25f, -100f);
            Assert.Equal(2, online.Cnt);
            // The expected values are the pushed floats scaled by 1000, 1000 and 10: 5.123 gives
            // 5123, -1.5 gives -1500, 25.4 gives 254, and -100 in the last place gives -1000.
            Assert.Equal((5123, -1500, 254), (online.mV(0), online.mA(0), online.T(0)));
            Assert.Equal((500, 250, -1000), (online.mV(1), online.mA(1), online.T(1)));
            online.Release();
        }

        [Fact]
        public void Online_store_covers_oldest_only_when_enabled_and_starts_over_on_new_interval()
        {
            var online = new onlineDat(0);
            online.samp_ms = 10;
            const int max = 1000000;
            for (int i = 0; i < max; i++) online.push(i / 1000f, 0, 0);
            online.push(-1, 0, 0);                  // full, no cover: not kept
            Assert.Equal(max, online.Cnt);
            Assert.Equal(0, online.CoverSum);
            Assert.Equal(max - 1, online.mV(max - 1));

            online.EnableCover = true;
            online.push(2000, 0, 0);
            online.push(3000, 0, 0);
            Assert.Equal(max, online.Cnt);
            Assert.Equal(2, online.CoverSum);
            // Sample i was pushed as i/1000, so after scaling index 0 now holds old sample 2, read
            // back as 2, and the last index holds 3000 read back as 3000000.
            Assert.Equal(2, online.mV(0));          // the two oldest dropped
            Assert.Equal(3000000, online.mV(max - 1));

            online.samp_ms = 10;                    // same interval: kept
            Assert.Equal(max, online.Cnt);
            online.samp_ms = 100;
            online.push(1, 1, 1);
            Assert.Equal(1, online.Cnt);
            Assert.Equal(0, online.CoverSum);
            Assert.Equal(1000, online.mV(0));
            online.Release();
        }

        [Fact]
        public void Csv_selection_is_kept_in_range_and_spread_over_the_chart()
        {
            var csv = new CSV_Info(0, 10, "");
            Assert.True(csv.RequestMem(5001));
            csv.set_para(5001, 10, "a.csv");
            csv.adjust_start_end(1000, 3000);
            csv.refresh_sel();
            Assert.Equal((1000, 3000), (csv.start_idx, csv.end_idx));
            // The 2000 selected steps (3000 - 1000) are spread over the dCHART_BUF - 1 gaps of the
            // chart buffer.
            Assert.Equal(2000f / (CONST.dCHART_BUF - 1), csv.samp_span);

            csv.adjust_start_end(-20, 9000);
            Assert.Equal((0, 5000), (csv.start_idx, csv.end_idx));
            csv.adjust_start_end(6000, 7000);       // both past the end
            // With 5001 samples the last index is 5000, and one step is still kept between start
            // and end.
            Assert.Equal((4999, 5000), (csv.start_idx, csv.end_idx));
            csv.adjust_start_end(300, 300);
            Assert.True(csv.start_idx < csv.end_idx);

            csv.Release();
            Assert.True(csv.pVAT == null);
        }
    }
}
