/*
 * Holds a single string field, ma_lien_thong_bac_si, and nothing else.
 */
namespace HIS.ERXConnect.Model
{
    public class them_bac_si
    {
        public string ma_lien_thong_bac_si { get; set; }
    }
}
