/*
 * Diagnosis entry holding three strings: a code, a name and a conclusion.
 */
namespace HIS.ERXConnect.Model
{
    public class chan_doan
    {
        public string ma_chan_doan { get; set; }
        public string ten_chan_doan { get; set; }
        public string ket_luan { get; set; }

        public chan_doan()
        { }

        public chan_doan(string Ma_chan_doan, string Ten_chan_doan)
        {
            ma_chan_doan = Ma_chan_doan;
            ten_chan_doan = Ten_chan_doan;
            // The two-argument constructor sets the conclusion to a single period instead of
            // leaving it null.
            ket_luan = ".";
        }
    }
}
