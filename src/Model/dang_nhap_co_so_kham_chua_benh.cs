/*
 * Credentials of two strings: ma_lien_thong_co_so_kham_chua_benh and password.
 */
namespace HIS.ERXConnect.Model
{
    public class dang_nhap_co_so_kham_chua_benh
    {
        public string ma_lien_thong_co_so_kham_chua_benh { get; set; }
        public string password { get; set; }
    }
}
