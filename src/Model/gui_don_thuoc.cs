/*
 * Groups patient fields, a list of chan_doan entries and a list of thong_tin_don_thuoc lines into
 * one gui_don_thuoc object.
 */
using System.Collections.Generic;

namespace HIS.ERXConnect.Model
{
    public class gui_don_thuoc
    {
        public string loai_don_thuoc { get; set; }
        public string ma_don_thuoc { get; set; }
        public string ho_ten_benh_nhan { get; set; }
        public string ngay_sinh_benh_nhan { get; set; }
        /// <summary>
        /// Decimal, so a fractional weight such as 12.5 is kept exactly.
        /// </summary>
        public decimal can_nang { get; set; }
        public string gioi_tinh { get; set; }
        public string ma_so_the_bao_hiem_y_te { get; set; }
        public string thong_tin_nguoi_giam_ho { get; set; }
        public string dia_chi { get; set; }

        public List<chan_doan> chan_doan { get; set; }

        public string luu_y { get; set; }
        public string hinh_thuc_dieu_tri { get; set; }
        public string ma_dinh_danh_y_te { get; set; }
        public string ma_dinh_danh_cong_dan { get; set; }
        public string ngay_gio_ke_don { get; set; }
        /// <summary>
        /// Typed as object, so it accepts a single dot_dung_thuoc, a collection of them, or null.
        /// </summary>
        public object dot_dung_thuoc { get; set; }
        public List<thong_tin_don_thuoc> thong_tin_don_thuoc { get; set; }
        public string loi_dan { get; set; }
        public string so_dien_thoai_nguoi_kham_benh { get; set; }
        /// <summary>
        /// Unlike the other dates in this class, which are strings, this one is a long.
        /// </summary>
        public long ngay_tai_kham { get; set; }
    }
}
