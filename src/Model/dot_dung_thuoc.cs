/*
 * A numbered period whose start and end dates are kept as unparsed strings.
 */
namespace HIS.ERXConnect.Model
{
    public class dot_dung_thuoc
    {
        public int dot { get; set; }
        public string tu_ngay { get; set; }
        public string den_ngay { get; set; }
    }
}
