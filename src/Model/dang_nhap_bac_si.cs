/*
 * Credentials of three strings: ma_lien_thong_bac_si, ma_lien_thong_co_so_kham_chua_benh and
 * password.
 */
namespace HIS.ERXConnect.Model
{
    public class dang_nhap_bac_si
    {
        public string ma_lien_thong_bac_si { get; set; }
        public string ma_lien_thong_co_so_kham_chua_benh { get; set; }
        public string password { get; set; }
    }
}
