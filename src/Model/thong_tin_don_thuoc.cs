/*
 * One line of a gui_don_thuoc, with five string fields and a decimal so_luong that can hold
 * fractional amounts.
 */
namespace HIS.ERXConnect.Model
{
    public class thong_tin_don_thuoc
    {
        public string ma_thuoc { get; set; }
        public string biet_duoc { get; set; }
        public string ten_thuoc { get; set; }
        public string don_vi_tinh { get; set; }
        public decimal so_luong { get; set; }
        public string cach_dung { get; set; }
    }
}
