/*
 * Turns hospital export slips into electronic prescription requests, posts them to a prescription
 * interconnection service, and gathers the outcome of each request in a DataResult.
 * SendPrescription runs CheckCreate first. It then groups the slips by requesting login and looks
 * up that doctor's ERX credentials. For each slip it builds one or more requests from the
 * treatment, vital-sign, medicine, requested-item, medicine-type and service-unit lists in
 * DataInput. The slip's medicines are split by group into separately typed requests whose codes
 * share the slip prefix and differ only in a one-letter suffix. All requests of one doctor are
 * built before any is sent, and they are then posted one by one, 200 ms apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HIS.ERXConnect.Model;
using Inventec.Common.Logging;
using MOS.EFMODEL.DataModels;
using Newtonsoft.Json;

namespace HIS.ERXConnect
{
    /// <summary>
    /// Holds no fields, so each call works only on the DataInput passed to it.
    /// </summary>
    public class ERXConnectProcessor
    {
        public ERXConnectProcessor()
        {
        }

        /// <summary>
        /// Gửi và cpas nhật đơn thuốc
        /// </summary>
        public DataResult SendPrescription(DataInput data)
        {
            // This one object is returned on every path: validation failure, skipped groups,
            // partial sends and exceptions. Error texts and codes of accepted requests build up in
            // it across all doctors and slips.
            DataResult resultData = new DataResult();
            try
            {
                // When validation fails, CheckCreate has already added one message, and nothing is
                // built or sent.
                if (CheckCreate(data, ref resultData))
                {
                    // Grouping by requesting login means each doctor's ERX account is looked up
                    // once and used for all of that doctor's slips.
                    var groupExpMests = data.ListExpMest.GroupBy(g => g.REQ_LOGINNAME).ToList();
                    foreach (var groupExpMest in groupExpMests)
                    {
                        var employee = data.ListEmplyee.FirstOrDefault(o => o.LOGINNAME == groupExpMest.Key);
                        // A missing employee, or a blank ERX login or password, skips the whole
                        // group. None of that doctor's slips is built or sent, and one message
                        // names the login.
                        if (employee == null || string.IsNullOrWhiteSpace(employee.ERX_LOGINNAME) || string.IsNullOrWhiteSpace(employee.ERX_PASSWORD))
                        {
                            resultData.ErrorMessage.Add(String.Format("Tài khoản {0} chưa khai báo thông tin tài khoản hệ thống liên thông đơn thuốc", groupExpMest.Key));
                            LogSystem.Info("Thieu thong tin tai khoan ERX");
                            LogSystem.Info(Inventec.Common.Logging.LogUtil.TraceData(Inventec.Common.Logging.LogUtil.GetMemberName(() => employee), employee));
                            continue;
                        }

                        List<gui_don_thuoc> gui_don_thuocs = new List<gui_don_thuoc>();
                        foreach (var expMest in groupExpMest)
                        {
                            // Empty lists are created per slip, so a slip with no matching rows
                            // still passes the later count checks and produces no medicine lines.
                            List<V_HIS_EXP_MEST_MEDICINE_2> expMestMedicines = new List<V_HIS_EXP_MEST_MEDICINE_2>();
                            List<HIS_SERVICE_REQ_METY> expMestMaterials = new List<HIS_SERVICE_REQ_METY>();
                            // Vital signs are used only for weight. The record with the latest
                            // EXECUTE_TIME gives can_nang, and no record or a null weight gives 0.
                            List<HIS_DHST> listDhst = new List<HIS_DHST>();
                            HIS_TREATMENT hisTreatment = new HIS_TREATMENT();

                            if (data.ListExpMestMedicine != null && data.ListExpMestMedicine.Count > 0)
                            {
                                // Medicines are matched to the slip by export slip id. Requested
                                // items, below, are matched by service request id and vital signs
                                // by treatment id.
                                expMestMedicines = data.ListExpMestMedicine.Where(o => o.EXP_MEST_ID == expMest.ID).ToList();
                            }

                            if (data.ListReqMety != null && data.ListReqMety.Count > 0)
                            {
                                expMestMaterials = data.ListReqMety.Where(o => o.SERVICE_REQ_ID == expMest.SERVICE_REQ_ID).ToList();
                            }

                            if (data.ListDhst != null && data.ListDhst.Count > 0)
                            {
                                listDhst = data.ListDhst.Where(o => o.TREATMENT_ID == expMest.TDL_TREATMENT_ID).ToList();
                            }

                            // Unlike a missing doctor account, a slip without a matching treatment
                            // is only logged. The caller gets no message, and the slip just does
                            // not appear in SuccessCode.
                            hisTreatment = data.ListTreatment.FirstOrDefault(o => o.ID == expMest.TDL_TREATMENT_ID);
                            if (hisTreatment == null)
                            {
                                LogSystem.Error("Phieu xuat khong co thong tin ho so");
                                LogSystem.Error(Inventec.Common.Logging.LogUtil.TraceData(Inventec.Common.Logging.LogUtil.GetMemberName(() => expMest), expMest));
                                continue;
                            }

                            // This base request carries the patient and diagnosis data. The split
                            // requests built later start from it, so every field set before the
                            // split is shared by all requests of the slip.
                            gui_don_thuoc gui_don_thuoc = new gui_don_thuoc();
                            //Họ tên người bệnh (nếu là bệnh nhi thì là họ tên mẹ)
                            gui_don_thuoc.ho_ten_benh_nhan = hisTreatment.TDL_PATIENT_NAME;
                            //Địa chỉ bệnh nhân- Phiếu xuất bán-> tab thông tin bệnh nhân
                            gui_don_thuoc.dia_chi = hisTreatment.TDL_PATIENT_ADDRESS;
                            //Mã giới tính : 1 - Nữ; 2 - Nam; 3 - Không xác định
                            switch (hisTreatment.TDL_PATIENT_GENDER_ID)
                            {
                                // HIS gender 2 is sent as "1" and 1 is sent as "2"; 3 passes
                                // through unchanged. Any other id leaves gioi_tinh unset.
                                case 2:
                                    gui_don_thuoc.gioi_tinh = "1";
                                    break;
                                case 1:
                                    gui_don_thuoc.gioi_tinh = "2";
                                    break;
                                case 3:
                                    gui_don_thuoc.gioi_tinh = "3";
                                    break;
                                default:
                                    break;
                            }
                            //Dặn khi dùng thuốc- Phiếu xuất bán->tab thuốc(cuối phiếu)
                            gui_don_thuoc.loi_dan = hisTreatment.ADVISE;
                            //Lời dặn khác: Mapping đến trường Ghi chú khác trên Phiếu xuất bán -> tab thuốc
                            gui_don_thuoc.luu_y = expMest.DESCRIPTION;
                            //Số thẻ thảo hiểm y tế
                            gui_don_thuoc.ma_so_the_bao_hiem_y_te = hisTreatment.TDL_HEIN_CARD_NUMBER;

                            //Thông tin người nhà (Họ tên+SĐT+địa chỉ) -> Phiếu xuất bán-> Tab Thông tin bênh nhân-> Quan hệ - Phiếu xuất bán- Tab hành chính
                            List<string> thong_tin_nguoi_giam_ho = new List<string>();
                            // Result is "name,phones,address". For example, with both numbers set
                            // it reads "Name,M/P,Addr", with only the landline "Name,P,Addr", and
                            // with neither "Name,,Addr". Null parts become empty between the
                            // commas.
                            thong_tin_nguoi_giam_ho.Add(hisTreatment.TDL_PATIENT_RELATIVE_NAME);
                            string relatev_phone = "";
                            if (!String.IsNullOrEmpty(hisTreatment.TDL_PATIENT_RELATIVE_MOBILE))
                            {
                                relatev_phone += hisTreatment.TDL_PATIENT_RELATIVE_MOBILE;
                                if (!String.IsNullOrEmpty(hisTreatment.TDL_PATIENT_RELATIVE_PHONE))
                                {
                                    relatev_phone += "/";
                                    relatev_phone += hisTreatment.TDL_PATIENT_RELATIVE_PHONE;
                                }
                            }
                            else
                            {
                                if (!String.IsNullOrEmpty(hisTreatment.TDL_PATIENT_RELATIVE_PHONE))
                                {
                                    relatev_phone += hisTreatment.TDL_PATIENT_RELATIVE_PHONE;
                                }
                            }
                            thong_tin_nguoi_giam_ho.Add(relatev_phone);
                            thong_tin_nguoi_giam_ho.Add(hisTreatment.TDL_PATIENT_RELATIVE_ADDRESS);

                            gui_don_thuoc.thong_tin_nguoi_giam_ho = String.Join(",", thong_tin_nguoi_giam_ho);
                            //Ngày sinh người bệnh dd/mm/yyyy
                            gui_don_thuoc.ngay_sinh_benh_nhan = Inventec.Common.DateTime.Convert.TimeNumberToDateString(hisTreatment.TDL_PATIENT_DOB);
                            //Cân nặng tại thời điểm tạo phiếu
                            gui_don_thuoc.can_nang = (listDhst != null && listDhst.Count > 0) ? listDhst.OrderByDescending(o => o.EXECUTE_TIME).First().WEIGHT ?? 0 : 0;

                            //chuẩn đoán sơ bộ
                            gui_don_thuoc.chan_doan = new List<chan_doan>();
                            // The primary diagnosis is always added, even when its code and name
                            // are blank. A second entry is added only when the sub code or the ICD
                            // text is non-blank.
                            chan_doan chan_doan = new chan_doan(hisTreatment.ICD_CODE, hisTreatment.ICD_NAME);
                            gui_don_thuoc.chan_doan.Add(chan_doan);
                            if (!String.IsNullOrWhiteSpace(hisTreatment.ICD_SUB_CODE) || !String.IsNullOrWhiteSpace(hisTreatment.ICD_TEXT))
                            {
                                chan_doan chan_doan_phu = new chan_doan(hisTreatment.ICD_SUB_CODE, hisTreatment.ICD_TEXT);
                                gui_don_thuoc.chan_doan.Add(chan_doan_phu);
                            }
                            // Hinh thức điều trị
                            if (hisTreatment.TDL_TREATMENT_TYPE_ID == 3)
                            {
                                // Treatment type 3 is sent as "1", and every other value is sent
                                // as "2".
                                gui_don_thuoc.hinh_thuc_dieu_tri = "1";
                            }
                            else
                            {
                                gui_don_thuoc.hinh_thuc_dieu_tri = "2";
                            }

                            // ngày tái khám
                            if (hisTreatment.APPOINTMENT_TIME != null && hisTreatment.OUT_TIME != null)
                            {
                                // Set only when both the out time and the appointment time exist;
                                // otherwise ngay_tai_kham is left unset.
                                gui_don_thuoc.ngay_tai_kham = Inventec.Common.DateTime.Calculation.DifferenceDate(hisTreatment.OUT_TIME.Value, hisTreatment.APPOINTMENT_TIME.Value);
                            }

                            //Số điện thoại khách hàng- Phiếu xuất bán->Tab Thông tin bênh nhân-> SĐT
                            if (!String.IsNullOrWhiteSpace(hisTreatment.TDL_PATIENT_PHONE))
                            {
                                gui_don_thuoc.so_dien_thoai_nguoi_kham_benh = hisTreatment.TDL_PATIENT_PHONE;
                            }
                            else
                            {
                                // A blank patient phone is sent as "0" rather than left empty.
                                gui_don_thuoc.so_dien_thoai_nguoi_kham_benh = "0";
                            }

                            // mã số thẻ bhyt - phiếu xuất bán
                            if (!String.IsNullOrWhiteSpace(hisTreatment.TDL_HEIN_CARD_NUMBER))
                            {
                                //Mã bệnh nhân 10 số cuối bên trên thẻ BHYT nếu là bhyt
                                var ma_dinh_danh_y_te = hisTreatment.TDL_HEIN_CARD_NUMBER.TrimEnd();
                                // Trailing whitespace is trimmed, then the last 10 characters are
                                // kept. A 15-character card keeps characters 6 to 15; an
                                // 8-character card is kept whole, because Math.Max stops the start
                                // index at 0.
                                gui_don_thuoc.ma_dinh_danh_y_te = ma_dinh_danh_y_te.Substring(Math.Max(0, ma_dinh_danh_y_te.Length - 10));
                            }


                            //Số căn cước- Phiếu xuất bán-> Tab Hành chính
                            gui_don_thuoc.ma_dinh_danh_cong_dan = hisTreatment.TDL_PATIENT_CCCD_NUMBER;

                            //Ngày giờ tạo - Phiếu xuất bán
                            if (expMest.TDL_INTRUCTION_TIME != null)
                            {
                                // If the time number does not convert, the fallback is
                                // DateTime.MinValue, which is sent as "0001-01-01 00:00:00". When
                                // TDL_INTRUCTION_TIME is null, ngay_gio_ke_don is not set at all.
                                DateTime date = Inventec.Common.DateTime.Convert.TimeNumberToSystemDateTime(expMest.TDL_INTRUCTION_TIME ?? 0) ?? new DateTime();
                                gui_don_thuoc.ngay_gio_ke_don = date.ToString("yyyy-MM-dd HH:mm:ss");
                            }

                            // The base request carries no dosing period, unlike the "n" and "y"
                            // requests.
                            gui_don_thuoc.dot_dung_thuoc = new List<dot_dung_thuoc>();

                            //Đơn thuốc gây nghiện
                            gui_don_thuoc.loai_don_thuoc = "c";
                            // Code is MediOrgCode, then the encoded slip id, then "-" and the type
                            // letter. All requests from one slip share the prefix and differ only
                            // in the suffix c, h, n or y, so one slip can produce up to four
                            // codes.
                            gui_don_thuoc.ma_don_thuoc = data.MediOrgCode + ERXCode.Encode(expMest.ID) + "-" + gui_don_thuoc.loai_don_thuoc;

                            //chi tiết đơn thuốc
                            gui_don_thuoc.thong_tin_don_thuoc = new List<HIS.ERXConnect.Model.thong_tin_don_thuoc>();
                            // Each medicine row goes to one bucket. Group 3 goes to the "h"
                            // request and group 2 to the "n" request. Other rows, including a null
                            // group, go to the "y" request unless their type has MEDICINE_LINE_ID
                            // 2; those rows are added to the base "c" request. A null medicine
                            // type id is looked up as -1.
                            if (expMestMedicines != null && expMestMedicines.Count > 0)
                            {
                                //Danh mục y học cổ truyền
                                List<long> listMedicineTypeId_YHocCoTruyen = data.ListMedicineType != null ? (data.ListMedicineType.Where(o => o.MEDICINE_LINE_ID == 2 && o.MEDICINE_LINE_ID != null).Select(o => o.ID).ToList() ?? new List<long>()) : new List<long>();
                                //Thuốc gây nghiện
                                var hisExpMestMedicineGayNghien = expMestMedicines.Where(o => o.MEDICINE_GROUP_ID == 3 && o.MEDICINE_GROUP_ID != null).ToList();
                                //trừ y học cổ truyền
                                var hisExpMestMedicineCoTruyen = expMestMedicines.Where(o => o.MEDICINE_GROUP_ID == 2 && o.MEDICINE_GROUP_ID != null).ToList();
                                // loại trừ gây nghiện và cổ truyền ra tân dược
                                var hisExpMestMedicineTanDuoc = expMestMedicines.Where(o => o.MEDICINE_GROUP_ID != 2 && o.MEDICINE_GROUP_ID != 3 && !listMedicineTypeId_YHocCoTruyen.Contains(o.TDL_MEDICINE_TYPE_ID ?? -1)).ToList();
                                //thuốc thuộc danh mục y học cổ truyền, trừ nhóm 2 và 3
                                var hisExpMestMedicineYHocCoTruyen = expMestMedicines.Where(o => o.MEDICINE_GROUP_ID != 2 && o.MEDICINE_GROUP_ID != 3 && listMedicineTypeId_YHocCoTruyen.Contains(o.TDL_MEDICINE_TYPE_ID ?? -1)).ToList();

                                //Gửi đơn thuốc gây nghiện
                                if (hisExpMestMedicineGayNghien != null && hisExpMestMedicineGayNghien.Count > 0)
                                {
                                    // Filled from the base through DataObjectMapper, then given
                                    // its own type, code and empty line list. The chan_doan
                                    // assignment shares the same list instance, not a copy. This
                                    // request gets an empty period list and no period.
                                    var gui_don_thuoc_gay_nghien = new HIS.ERXConnect.Model.gui_don_thuoc();
                                    Inventec.Common.Mapper.DataObjectMapper.Map<HIS.ERXConnect.Model.gui_don_thuoc>(gui_don_thuoc_gay_nghien, gui_don_thuoc);
                                    gui_don_thuoc_gay_nghien.loai_don_thuoc = "h";
                                    gui_don_thuoc_gay_nghien.chan_doan = gui_don_thuoc.chan_doan;
                                    gui_don_thuoc_gay_nghien.ma_don_thuoc = data.MediOrgCode + ERXCode.Encode(expMest.ID) + "-" + gui_don_thuoc_gay_nghien.loai_don_thuoc;
                                    gui_don_thuoc_gay_nghien.dot_dung_thuoc = new List<dot_dung_thuoc>();
                                    gui_don_thuoc_gay_nghien.thong_tin_don_thuoc = new List<HIS.ERXConnect.Model.thong_tin_don_thuoc>();
                                    // Rows of the same medicine type merge into one line. For
                                    // example, rows of amounts 10 and 5 give so_luong 15. Name,
                                    // usage and unit come from the first row of the group.
                                    var medicineTypeGroups = hisExpMestMedicineGayNghien.GroupBy(o => o.TDL_MEDICINE_TYPE_ID).ToList();
                                    foreach (var item in medicineTypeGroups)
                                    {
                                        HIS.ERXConnect.Model.thong_tin_don_thuoc thong_Tin_Don_Thuoc = new HIS.ERXConnect.Model.thong_tin_don_thuoc();
                                        // ma_thuoc and biet_duoc get the same value: the insurance
                                        // active-ingredient name if it is non-blank, otherwise the
                                        // medicine type code.
                                        thong_Tin_Don_Thuoc.ma_thuoc = (!String.IsNullOrWhiteSpace(item.First().ACTIVE_INGR_BHYT_NAME)) ? item.First().ACTIVE_INGR_BHYT_NAME : item.First().MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.biet_duoc = (!String.IsNullOrWhiteSpace(item.First().ACTIVE_INGR_BHYT_NAME)) ? item.First().ACTIVE_INGR_BHYT_NAME : item.First().MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.ten_thuoc = item.First().MEDICINE_TYPE_NAME;
                                        thong_Tin_Don_Thuoc.cach_dung = item.First().TUTORIAL;
                                        if (String.IsNullOrWhiteSpace(thong_Tin_Don_Thuoc.cach_dung))
                                        {
                                            // A blank usage instruction is sent as "." rather than
                                            // empty. The same placeholder is used for a unit that
                                            // cannot be found.
                                            thong_Tin_Don_Thuoc.cach_dung = ".";
                                        }
                                        thong_Tin_Don_Thuoc.so_luong = item.Sum(s => s.AMOUNT);
                                        // The unit name comes from ListServiceUnit by the row's
                                        // service unit id. A missing list or a missing match gives
                                        // ".".
                                        var serviceUnit = data.ListServiceUnit != null ? data.ListServiceUnit.FirstOrDefault(o => o.ID == item.First().TDL_SERVICE_UNIT_ID) : null;
                                        thong_Tin_Don_Thuoc.don_vi_tinh = serviceUnit != null ? serviceUnit.SERVICE_UNIT_NAME : ".";
                                        gui_don_thuoc_gay_nghien.thong_tin_don_thuoc.Add(thong_Tin_Don_Thuoc);
                                    }
                                    gui_don_thuocs.Add(gui_don_thuoc_gay_nghien);
                                }
                                //Gửi đơn thuốc cổ truyền
                                if (hisExpMestMedicineCoTruyen != null && hisExpMestMedicineCoTruyen.Count > 0)
                                {
                                    // Built the same way as the "h" request, with suffix "n" and a
                                    // dosing period added below.
                                    var gui_don_thuoc_co_truyen = new HIS.ERXConnect.Model.gui_don_thuoc();
                                    Inventec.Common.Mapper.DataObjectMapper.Map<HIS.ERXConnect.Model.gui_don_thuoc>(gui_don_thuoc_co_truyen, gui_don_thuoc);
                                    gui_don_thuoc_co_truyen.loai_don_thuoc = "n";
                                    gui_don_thuoc_co_truyen.chan_doan = gui_don_thuoc.chan_doan;
                                    gui_don_thuoc_co_truyen.ma_don_thuoc = data.MediOrgCode + ERXCode.Encode(expMest.ID) + "-" + gui_don_thuoc_co_truyen.loai_don_thuoc;
                                    gui_don_thuoc_co_truyen.thong_tin_don_thuoc = new List<HIS.ERXConnect.Model.thong_tin_don_thuoc>();
                                    var medicineTypeGroups = hisExpMestMedicineCoTruyen.GroupBy(o => o.TDL_MEDICINE_TYPE_ID).ToList();
                                    foreach (var item in medicineTypeGroups)
                                    {
                                        HIS.ERXConnect.Model.thong_tin_don_thuoc thong_Tin_Don_Thuoc = new HIS.ERXConnect.Model.thong_tin_don_thuoc();
                                        thong_Tin_Don_Thuoc.ma_thuoc = (!String.IsNullOrWhiteSpace(item.First().ACTIVE_INGR_BHYT_NAME)) ? item.First().ACTIVE_INGR_BHYT_NAME : item.First().MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.biet_duoc = (!String.IsNullOrWhiteSpace(item.First().ACTIVE_INGR_BHYT_NAME)) ? item.First().ACTIVE_INGR_BHYT_NAME : item.First().MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.ten_thuoc = item.First().MEDICINE_TYPE_NAME;
                                        thong_Tin_Don_Thuoc.cach_dung = item.First().TUTORIAL;
                                        if (String.IsNullOrWhiteSpace(thong_Tin_Don_Thuoc.cach_dung))
                                        {
                                            thong_Tin_Don_Thuoc.cach_dung = ".";
                                        }
                                        thong_Tin_Don_Thuoc.so_luong = item.Sum(s => s.AMOUNT);
                                        var serviceUnit = data.ListServiceUnit != null ? data.ListServiceUnit.FirstOrDefault(o => o.ID == item.First().TDL_SERVICE_UNIT_ID) : null;
                                        thong_Tin_Don_Thuoc.don_vi_tinh = serviceUnit != null ? serviceUnit.SERVICE_UNIT_NAME : ".";
                                        gui_don_thuoc_co_truyen.thong_tin_don_thuoc.Add(thong_Tin_Don_Thuoc);
                                    }

                                    //Đà thuốc
                                    dot_dung_thuoc dot_Dung_Thuoc = new dot_dung_thuoc();
                                    // One period, numbered 1, runs from the slip's instruction
                                    // time (0 if unset) to the latest USE_TIME_TO among these
                                    // rows, with null counting as 0. For example, rows ending at
                                    // T1 and T2 with T2 later give den_ngay from T2.
                                    dot_Dung_Thuoc.dot = 1;
                                    dot_Dung_Thuoc.tu_ngay = Inventec.Common.DateTime.Convert.TimeNumberToDateString(expMest.TDL_INTRUCTION_TIME ?? 0);
                                    dot_Dung_Thuoc.den_ngay = Inventec.Common.DateTime.Convert.TimeNumberToDateString(hisExpMestMedicineCoTruyen.Max(o => o.USE_TIME_TO ?? 0));
                                    gui_don_thuoc_co_truyen.dot_dung_thuoc = dot_Dung_Thuoc;

                                    gui_don_thuocs.Add(gui_don_thuoc_co_truyen);
                                }

                                //Gửi đơn thuốc thường
                                if (hisExpMestMedicineTanDuoc != null && hisExpMestMedicineTanDuoc.Count > 0)
                                {
                                    // Built like the "n" request, with suffix "y", from rows that
                                    // fell into neither group 2 or 3 nor the MEDICINE_LINE_ID 2
                                    // types.
                                    var gui_don_thuoc_tan_duoc = new HIS.ERXConnect.Model.gui_don_thuoc();
                                    Inventec.Common.Mapper.DataObjectMapper.Map<HIS.ERXConnect.Model.gui_don_thuoc>(gui_don_thuoc_tan_duoc, gui_don_thuoc);
                                    gui_don_thuoc_tan_duoc.loai_don_thuoc = "y";
                                    gui_don_thuoc_tan_duoc.chan_doan = gui_don_thuoc.chan_doan;
                                    gui_don_thuoc_tan_duoc.ma_don_thuoc = data.MediOrgCode + ERXCode.Encode(expMest.ID) + "-" + gui_don_thuoc_tan_duoc.loai_don_thuoc;
                                    gui_don_thuoc_tan_duoc.thong_tin_don_thuoc = new List<HIS.ERXConnect.Model.thong_tin_don_thuoc>();
                                    var medicineTypeGroups = hisExpMestMedicineTanDuoc.GroupBy(o => o.TDL_MEDICINE_TYPE_ID).ToList();
                                    foreach (var item in medicineTypeGroups)
                                    {
                                        HIS.ERXConnect.Model.thong_tin_don_thuoc thong_Tin_Don_Thuoc = new HIS.ERXConnect.Model.thong_tin_don_thuoc();
                                        thong_Tin_Don_Thuoc.ma_thuoc = (!String.IsNullOrWhiteSpace(item.First().ACTIVE_INGR_BHYT_NAME)) ? item.First().ACTIVE_INGR_BHYT_NAME : item.First().MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.biet_duoc = (!String.IsNullOrWhiteSpace(item.First().ACTIVE_INGR_BHYT_NAME)) ? item.First().ACTIVE_INGR_BHYT_NAME : item.First().MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.ten_thuoc = item.First().MEDICINE_TYPE_NAME;
                                        thong_Tin_Don_Thuoc.cach_dung = item.First().TUTORIAL;
                                        if (String.IsNullOrWhiteSpace(thong_Tin_Don_Thuoc.cach_dung))
                                        {
                                            thong_Tin_Don_Thuoc.cach_dung = ".";
                                        }
                                        thong_Tin_Don_Thuoc.so_luong = item.Sum(s => s.AMOUNT);
                                        var serviceUnit = data.ListServiceUnit != null ? data.ListServiceUnit.FirstOrDefault(o => o.ID == item.First().TDL_SERVICE_UNIT_ID) : null;
                                        thong_Tin_Don_Thuoc.don_vi_tinh = serviceUnit != null ? serviceUnit.SERVICE_UNIT_NAME : ".";
                                        gui_don_thuoc_tan_duoc.thong_tin_don_thuoc.Add(thong_Tin_Don_Thuoc);
                                    }

                                    //Đà thuốc
                                    dot_dung_thuoc dot_Dung_Thuoc = new dot_dung_thuoc();
                                    dot_Dung_Thuoc.dot = 1;
                                    dot_Dung_Thuoc.tu_ngay = Inventec.Common.DateTime.Convert.TimeNumberToDateString(expMest.TDL_INTRUCTION_TIME ?? 0);
                                    // The end date is the latest USE_TIME_TO of the "y" rows only,
                                    // so it can differ from the "n" request's end date for the
                                    // same slip.
                                    dot_Dung_Thuoc.den_ngay = Inventec.Common.DateTime.Convert.TimeNumberToDateString(hisExpMestMedicineTanDuoc.Max(o => o.USE_TIME_TO ?? 0));
                                    gui_don_thuoc_tan_duoc.dot_dung_thuoc = dot_Dung_Thuoc;

                                    gui_don_thuocs.Add(gui_don_thuoc_tan_duoc);
                                }

                                // These rows get no request of their own. Their lines go into the
                                // base request, which is sent only if it ends up with lines.
                                if (hisExpMestMedicineYHocCoTruyen != null && hisExpMestMedicineYHocCoTruyen.Count > 0)
                                {
                                    var medicineTypeGroups = hisExpMestMedicineYHocCoTruyen.GroupBy(o => o.TDL_MEDICINE_TYPE_ID).ToList();
                                    foreach (var item in medicineTypeGroups)
                                    {
                                        HIS.ERXConnect.Model.thong_tin_don_thuoc thong_Tin_Don_Thuoc = new HIS.ERXConnect.Model.thong_tin_don_thuoc();
                                        thong_Tin_Don_Thuoc.ma_thuoc = (!String.IsNullOrWhiteSpace(item.First().ACTIVE_INGR_BHYT_NAME)) ? item.First().ACTIVE_INGR_BHYT_NAME : item.First().MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.biet_duoc = (!String.IsNullOrWhiteSpace(item.First().ACTIVE_INGR_BHYT_NAME)) ? item.First().ACTIVE_INGR_BHYT_NAME : item.First().MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.ten_thuoc = item.First().MEDICINE_TYPE_NAME;
                                        thong_Tin_Don_Thuoc.cach_dung = item.First().TUTORIAL;
                                        if (String.IsNullOrWhiteSpace(thong_Tin_Don_Thuoc.cach_dung))
                                        {
                                            thong_Tin_Don_Thuoc.cach_dung = ".";
                                        }
                                        thong_Tin_Don_Thuoc.so_luong = item.Sum(s => s.AMOUNT);
                                        var serviceUnit = data.ListServiceUnit != null ? data.ListServiceUnit.FirstOrDefault(o => o.ID == item.First().TDL_SERVICE_UNIT_ID) : null;
                                        thong_Tin_Don_Thuoc.don_vi_tinh = serviceUnit != null ? serviceUnit.SERVICE_UNIT_NAME : ".";
                                        gui_don_thuoc.thong_tin_don_thuoc.Add(thong_Tin_Don_Thuoc);
                                    }

                                }
                            }

                            //gửi vật tư - hóa chất
                            if (expMestMaterials != null && expMestMaterials.Count > 0)
                            {
                                // Requested items are grouped by MEDICINE_TYPE_ID and summed in
                                // the same way as medicines, and their lines are also added to the
                                // base request.
                                var medicineTypeGroups = expMestMaterials.GroupBy(o => o.MEDICINE_TYPE_ID).ToList();
                                foreach (var item in medicineTypeGroups)
                                {
                                    HIS.ERXConnect.Model.thong_tin_don_thuoc thong_Tin_Don_Thuoc = new HIS.ERXConnect.Model.thong_tin_don_thuoc();
                                    thong_Tin_Don_Thuoc.so_luong = item.Sum(s => s.AMOUNT);
                                    // The unit comes first from the requested item's own
                                    // UNIT_NAME. The service-unit fallback below is tried only
                                    // when this is blank and the medicine type was found.
                                    thong_Tin_Don_Thuoc.don_vi_tinh = item.First().UNIT_NAME;
                                    thong_Tin_Don_Thuoc.cach_dung = item.First().TUTORIAL;
                                    if (String.IsNullOrWhiteSpace(thong_Tin_Don_Thuoc.cach_dung))
                                    {
                                        thong_Tin_Don_Thuoc.cach_dung = ".";
                                    }

                                    // When no medicine type matches, ma_thuoc, biet_duoc and
                                    // ten_thuoc stay unset, and the unit keeps UNIT_NAME even if
                                    // it is blank.
                                    var medicineType = data.ListMedicineType != null ? data.ListMedicineType.FirstOrDefault(o => o.ID == item.First().MEDICINE_TYPE_ID) : null;
                                    if (medicineType != null)
                                    {
                                        thong_Tin_Don_Thuoc.ma_thuoc = (!String.IsNullOrWhiteSpace(medicineType.ACTIVE_INGR_BHYT_NAME)) ? medicineType.ACTIVE_INGR_BHYT_NAME : medicineType.MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.biet_duoc = (!String.IsNullOrWhiteSpace(medicineType.ACTIVE_INGR_BHYT_NAME)) ? medicineType.ACTIVE_INGR_BHYT_NAME : medicineType.MEDICINE_TYPE_CODE;
                                        thong_Tin_Don_Thuoc.ten_thuoc = medicineType.MEDICINE_TYPE_NAME;
                                        if (String.IsNullOrWhiteSpace(thong_Tin_Don_Thuoc.don_vi_tinh))
                                        {
                                            var serviceUnit = data.ListServiceUnit != null ? data.ListServiceUnit.FirstOrDefault(o => o.ID == medicineType.TDL_SERVICE_UNIT_ID) : null;
                                            thong_Tin_Don_Thuoc.don_vi_tinh = serviceUnit != null ? serviceUnit.SERVICE_UNIT_NAME : ".";
                                        }
                                    }
                                    gui_don_thuoc.thong_tin_don_thuoc.Add(thong_Tin_Don_Thuoc);
                                }
                            }

                            // The base slip is sent only when at least one line was added to it,
                            // either from hisExpMestMedicineYHocCoTruyen or from requested items.
                            // Otherwise only the split prescriptions are sent.
                            if (gui_don_thuoc.thong_tin_don_thuoc != null && gui_don_thuoc.thong_tin_don_thuoc.Count > 0)
                            {
                                gui_don_thuocs.Add(gui_don_thuoc);
                            }
                        }

                        //gui don thuoc
                        if (gui_don_thuocs != null && gui_don_thuocs.Count > 0)
                        {
                            // Sending starts only after every slip of this doctor has been built,
                            // so a slip skipped for a missing treatment does not block the others.
                            foreach (var gui_don_thuoc in gui_don_thuocs)
                            {
                                // Waits 200 ms before every request, including the first. Four
                                // requests therefore take at least 0.8 s in waits alone.
                                System.Threading.Thread.Sleep(200);
                                // A new consumer is created for each request. It carries both the
                                // doctor's ERX account and the hospital-level account from
                                // DataInput.
                                ResultBase resultBase = new HIS.ERXConnect.Base.ApiConsumer(data.Url, employee.ERX_LOGINNAME, employee.ERX_PASSWORD, data.HospitalLoginname, data.HospitalPassword).CreateRequest<ResultBase>("/api/v1/gui-don-thuoc", gui_don_thuoc);
                                // A null reply adds neither an error nor a success code, so the
                                // request is simply missing from both lists.
                                if (resultBase != null)
                                {
                                    if (resultBase.error != null)
                                    {
                                        // The runtime type is compared exactly. Only a plain
                                        // string, or a Dictionary<string, object>, is turned into
                                        // messages; an error of any other type adds nothing, and
                                        // no success code is recorded either.
                                        if (resultBase.error.GetType() == typeof(String))
                                        {
                                            resultData.ErrorMessage.Add(resultBase.error.ToString());
                                        }
                                        else if (resultBase.error.GetType() == typeof(Dictionary<string, object>))
                                        {
                                            Dictionary<string, object> error = (Dictionary<string, object>)resultBase.error;
                                            foreach (var item in error)
                                            {
                                                // For each field, a List<string> value becomes "key
                                                // v1, v2" and a string value becomes "key value".
                                                // Values of other types are skipped.
                                                if (item.Value.GetType() == typeof(List<String>))
                                                {
                                                    resultData.ErrorMessage.Add(String.Format("{0} {1}", item.Key, String.Join(", ", (List<String>)item.Value)));
                                                }
                                                else if (item.Value.GetType() == typeof(String))
                                                {
                                                    resultData.ErrorMessage.Add(String.Format("{0} {1}", item.Key, item.Value.ToString()));
                                                }
                                            }
                                        }
                                    }
                                    else if (resultBase.success != null)
                                    {
                                        // The request code is recorded only when error is null and
                                        // success is non-null.
                                        resultData.SuccessCode.Add(gui_don_thuoc.ma_don_thuoc);
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception stops all remaining sends. The caller gets whatever errors and codes
                // were collected up to that point, and a message that the sending stopped.
                LogSystem.Error(ex);
                resultData.ErrorMessage.Add(String.Format("Gửi đơn thuốc bị dừng do có lỗi, các đơn thuốc còn lại chưa được gửi: {0}", ex.Message));
            }
            return resultData;
        }

        /// <summary>
        /// Checks that the input has everything SendPrescription needs before building. It returns
        /// false after adding at most one message to resultData.
        /// </summary>
        private bool CheckCreate(DataInput data, ref DataResult resultData)
        {
            bool result = true;
            try
            {
                String mess = "";
                // Checks run in order and only the first failure is reported. For example, with no
                // URL and no employees, only the address message is added.
                if (data == null || String.IsNullOrWhiteSpace(data.Url))
                {
                    mess = "Không xác định được địa chỉ hệ thống liên thông đơn thuốc";
                }
                else if (data.ListEmplyee == null || data.ListEmplyee.Count <= 0)
                {
                    mess = "Không xác định được thông tin bác sĩ";
                }
                else if (data.ListExpMest == null || data.ListExpMest.Count <= 0)
                {
                    mess = "Không xác định được thông tin đơn thuốc";
                }
                else if (data.ListTreatment == null || data.ListTreatment.Count <= 0)
                {
                    mess = "Không xác định được thông tin hồ sơ";
                }
                else if ((data.ListExpMestMedicine == null || data.ListExpMestMedicine.Count <= 0) && (data.ListReqMety == null || data.ListReqMety.Count <= 0))
                {
                    mess = "Không xác định được chi tiết đơn thuốc";
                }

                if (!String.IsNullOrWhiteSpace(mess))
                {
                    result = false;
                    resultData.ErrorMessage.Add(mess);
                }
            }
            catch (Exception ex)
            {
                // An exception during validation returns false without adding any message, so the
                // caller gets a result with no explanation beyond the log.
                result = false;
                LogSystem.Error(ex);
            }
            return result;
        }
    }
}
