/*
 * Runs SendPrescription end to end against an ERXService on a loopback port. xUnit builds a new
 * class instance for each test and disposes it afterwards, so each test gets an empty service.
 * Input builds one valid slip, and most tests change one field through Sent and read back the body
 * the service stored under the expected code. The service keeps accepted bodies in memory keyed by
 * ma_don_thuoc, so sending the same slip twice in one test is refused as a duplicate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ERXServer;
using HIS.ERXConnect;
using MOS.EFMODEL.DataModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test sends through SendPrescription to the stand-in service, started on a free
    /// loopback port, and reads what it returns and what the service accepted.
    /// </summary>
    public class SendPrescriptionTests : IDisposable
    {
        /// <summary>
        /// The accounts file is read from the test output folder when each instance is built. A
        /// missing file throws before the test runs.
        /// </summary>
        private readonly ERXService service = new ERXService(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
        private readonly string url;

        public SendPrescriptionTests()
        {
            // Port 0 lets the operating system choose a free port. It is read and then released so
            // HttpListener can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener prefixes must end in '/'. The same string becomes DataInput.Url, and
            // ApiConsumer trims the slash.
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            service.Start(url);
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the service's listening
            // thread.
            service.Stop();
        }

        /// <summary>One slip of doctor bs.an with one medicine of group 1, the "y" prescription.</summary>
        private DataInput Input(long id = 1001)
        {
            // ListDhst and ListReqMety are left null here. Since the other tests still send
            // successfully, those two lists may be absent.
            return new DataInput
            {
                Url = url,
                MediOrgCode = "01001",
                HospitalLoginname = "CSKCB01001",
                HospitalPassword = "coso@123",
                ListEmplyee = new List<HIS_EMPLOYEE> { new HIS_EMPLOYEE { LOGINNAME = "bs.an", ERX_LOGINNAME = "BS0001", ERX_PASSWORD = "bacsi1@123" } },
                ListExpMest = new List<HIS_EXP_MEST> { new HIS_EXP_MEST { ID = id, REQ_LOGINNAME = "bs.an", SERVICE_REQ_ID = 501, TDL_TREATMENT_ID = 7001, TDL_INTRUCTION_TIME = 20261210083000 } },
                ListExpMestMedicine = new List<V_HIS_EXP_MEST_MEDICINE_2> { Medicine(id, 1, 13, 10, 20261214000000) },
                ListTreatment = new List<HIS_TREATMENT> { new HIS_TREATMENT { ID = 7001, TDL_PATIENT_NAME = "Nguyễn Văn A", TDL_PATIENT_GENDER_ID = 2, ICD_CODE = "R52", ICD_NAME = "Đau" } },
                ListMedicineType = new List<HIS_MEDICINE_TYPE>
                {
                    new HIS_MEDICINE_TYPE { ID = 14, MEDICINE_LINE_ID = 2, MEDICINE_TYPE_CODE = "T14", TDL_SERVICE_UNIT_ID = 1 },
                    new HIS_MEDICINE_TYPE { ID = 16, MEDICINE_LINE_ID = 1, MEDICINE_TYPE_CODE = "T16", TDL_SERVICE_UNIT_ID = 1 },
                },
                ListServiceUnit = new List<HIS_SERVICE_UNIT> { new HIS_SERVICE_UNIT { ID = 1, SERVICE_UNIT_NAME = "Viên" } },
            };
        }

        private static V_HIS_EXP_MEST_MEDICINE_2 Medicine(long expMestId, long group, long type, decimal amount, long? useTimeTo)
        {
            return new V_HIS_EXP_MEST_MEDICINE_2 { EXP_MEST_ID = expMestId, MEDICINE_GROUP_ID = group, TDL_MEDICINE_TYPE_ID = type, MEDICINE_TYPE_CODE = "T" + type, AMOUNT = amount, TDL_SERVICE_UNIT_ID = 1, USE_TIME_TO = useTimeTo };
        }

        /// <summary>
        /// For example, Code(1001, "y"): 1001 = 27×36 + 29, whose digits are 'r' and 't'. Padded to
        /// seven characters this is "00000rt", giving "0100100000rt-y" as spelled out below.
        /// </summary>
        private static string Code(long id, string type)
        {
            return "01001" + ERXCode.Encode(id) + "-" + type;
        }

        private static DataResult Send(DataInput input)
        {
            return new ERXConnectProcessor().SendPrescription(input);
        }

        /// <summary>Sends the changed input and returns the accepted prescription of the given type.</summary>
        private JObject Sent(Action<DataInput> change, string type = "y")
        {
            // Assert.Empty fails on any refusal, and the dictionary indexer throws
            // KeyNotFoundException if nothing of that type was accepted.
            DataInput input = Input();
            change(input);
            Assert.Empty(Send(input).ErrorMessage);
            return service.Accepted[Code(1001, type)];
        }

        [Fact]
        public void Send_SplitsSlipByMedicineGroupAndMergesLinesOfOneType()
        {
            DataInput input = Input();
            // Group 3 is expected in "h" and group 2 in "n". Group 1's type 13 lines stay in "y",
            // while its type 14 line goes to "c" together with the requested type 16 item. The
            // codes are expected in exactly the order h, n, y, c.
            input.ListExpMestMedicine.AddRange(new[] { Medicine(1001, 3, 11, 2, null), Medicine(1001, 2, 12, 7, null), Medicine(1001, 1, 13, 5, null), Medicine(1001, 1, 14, 30, null), Medicine(1001, 3, 14, 4, null) });
            input.ListReqMety = new List<HIS_SERVICE_REQ_METY> { new HIS_SERVICE_REQ_METY { SERVICE_REQ_ID = 501, MEDICINE_TYPE_ID = 16, AMOUNT = 1 } };

            DataResult result = Send(input);

            Assert.Equal(new[] { "0100100000rt-h", "0100100000rt-n", "0100100000rt-y", "0100100000rt-c" }, result.SuccessCode);
            Assert.Empty(result.ErrorMessage);
            Assert.Equal(4, service.Accepted.Count);
            Assert.Equal(new[] { "T11", "T14" }, service.Accepted["0100100000rt-h"]["thong_tin_don_thuoc"].Select(l => (string)l["ma_thuoc"]));
            Assert.Equal(new[] { "T12" }, service.Accepted["0100100000rt-n"]["thong_tin_don_thuoc"].Select(l => (string)l["ma_thuoc"]));
            Assert.Equal(new[] { "T14 30", "T16 1" }, service.Accepted["0100100000rt-c"]["thong_tin_don_thuoc"].Select(l => l["ma_thuoc"] + " " + l["so_luong"]));
            JToken line = Assert.Single(service.Accepted["0100100000rt-y"]["thong_tin_don_thuoc"]);
            // Type 13 appears twice, with 10 from Input and 5 added here, and is expected as one
            // line of 15.
            Assert.Equal(15m, (decimal)line["so_luong"]);
        }

        [Fact]
        public void SignIn_AddsTheDoctorToTheFacilityAndReportsAWrongPassword()
        {
            // The service starts with no doctor added to any facility. This first send succeeds
            // only through the facility sign-in and add-doctor path.
            Assert.Equal(new[] { Code(1001, "y") }, Send(Input()).SuccessCode);

            DataInput input = Input(1002);
            // With the wrong password, the first sign-in fails, the doctor is added again and the
            // retry fails. The retry's error text is what ErrorMessage is expected to hold.
            input.ListEmplyee[0].ERX_PASSWORD = "sai";
            DataResult result = Send(input);

            Assert.Equal(new[] { "Mã liên thông bác sĩ hoặc mật khẩu không đúng" }, result.ErrorMessage);
            Assert.Empty(result.SuccessCode);
            Assert.Single(service.Accepted);
        }

        [Fact]
        public void Refusals_ReachErrorMessageAndOtherDoctorsStillSend()
        {
            Send(Input());
            // A duplicate comes back as a field holding one string, while the gender refusal below
            // is a field holding an array. Both are expected as field name, a space, then the
            // message.
            Assert.Equal(new[] { "ma_don_thuoc Mã đơn thuốc đã tồn tại" }, Send(Input()).ErrorMessage);

            DataInput input = Input(1002);
            // An id outside 1 to 3 is expected to reach the service as a gioi_tinh it refuses.
            input.ListTreatment[0].TDL_PATIENT_GENDER_ID = 4;
            Assert.Equal(new[] { "gioi_tinh không hợp lệ" }, Send(input).ErrorMessage);

            input = Input(1003);
            DataInput other = Input(1004);
            other.ListExpMest[0].REQ_LOGINNAME = "bs.binh";
            // The second doctor has no ERX_LOGINNAME. Its slip gives a message naming the login,
            // while the first doctor's slip still goes out.
            input.ListEmplyee.Add(new HIS_EMPLOYEE { LOGINNAME = "bs.binh", ERX_PASSWORD = "bacsi2@123" });
            input.ListExpMest.AddRange(other.ListExpMest);
            input.ListExpMestMedicine.AddRange(other.ListExpMestMedicine);
            DataResult result = Send(input);

            Assert.Equal(new[] { "Tài khoản bs.binh chưa khai báo thông tin tài khoản hệ thống liên thông đơn thuốc" }, result.ErrorMessage);
            Assert.Equal(new[] { Code(1003, "y") }, result.SuccessCode);
            Assert.Equal(2, service.Accepted.Count);

            // With the listener closed the HTTP call fails. This is expected as one message, not a
            // thrown exception.
            service.Stop();
            Assert.StartsWith("Gửi đơn thuốc bị dừng do có lỗi", Assert.Single(Send(Input(1005)).ErrorMessage));
        }

        [Theory]
        [InlineData("Url", "Không xác định được địa chỉ hệ thống liên thông đơn thuốc")]
        [InlineData("ListEmplyee", "Không xác định được thông tin bác sĩ")]
        [InlineData("ListExpMest", "Không xác định được thông tin đơn thuốc")]
        [InlineData("ListTreatment", "Không xác định được thông tin hồ sơ")]
        [InlineData("ListExpMestMedicine", "Không xác định được chi tiết đơn thuốc")]
        public void InputCheck_GivesItsMessageAndSendsNothing(string missing, string message)
        {
            DataInput input = Input();
            // Url or the named list is set to null through reflection. Each gives its own single
            // message, and nothing reaches the service.
            typeof(DataInput).GetProperty(missing).SetValue(input, null);

            DataResult result = Send(input);

            Assert.Equal(new[] { message }, result.ErrorMessage);
            Assert.Empty(result.SuccessCode);
            Assert.Empty(service.Accepted);
        }

        [Theory]
        [InlineData(2, "1")]
        [InlineData(1, "2")]
        [InlineData(3, "3")]
        public void Gender_IsSwappedIntoTheServiceCodes(long genderId, string expected)
        {
            // Ids 1 and 2 are expected swapped, and 3 is expected unchanged.
            Assert.Equal(expected, (string)Sent(i => i.ListTreatment[0].TDL_PATIENT_GENDER_ID = genderId)["gioi_tinh"]);
        }

        [Theory]
        [InlineData(null, null, "A,,B")]
        [InlineData("0911", "0422", "A,0911/0422,B")]
        [InlineData(null, "0422", "A,0422,B")]
        public void Guardian_KeepsEmptyPartsAndJoinsMobileAndPhone(string mobile, string phone, string expected)
        {
            JObject sent = Sent(i =>
            {
                HIS_TREATMENT treatment = i.ListTreatment[0];
                treatment.TDL_PATIENT_RELATIVE_NAME = "A";
                treatment.TDL_PATIENT_RELATIVE_MOBILE = mobile;
                treatment.TDL_PATIENT_RELATIVE_PHONE = phone;
                treatment.TDL_PATIENT_RELATIVE_ADDRESS = "B";
            });
            // Expected as name, contact and address joined by commas, with empty parts kept.
            // Mobile and phone are joined by '/' only when both are present.
            Assert.Equal(expected, (string)sent["thong_tin_nguoi_giam_ho"]);
        }

        [Theory]
        [InlineData("DN4010123456789  ", "0123456789")]
        [InlineData("123456", "123456")]
        public void HealthId_IsTheLastTenCharactersOfTheCard(string card, string expected)
        {
            // The 17-character card has two trailing spaces, so the expected ten characters come
            // after trimming. A shorter card is kept whole.
            Assert.Equal(expected, (string)Sent(i => i.ListTreatment[0].TDL_HEIN_CARD_NUMBER = card)["ma_dinh_danh_y_te"]);
        }

        [Fact]
        public void Weight_IsFromTheLatestVitalSignsOfTheTreatment()
        {
            JObject sent = Sent(i => i.ListDhst = new List<HIS_DHST>
            {
                new HIS_DHST { TREATMENT_ID = 7001, EXECUTE_TIME = 20261209080000, WEIGHT = 60.2m },
                new HIS_DHST { TREATMENT_ID = 7001, EXECUTE_TIME = 20261201080000, WEIGHT = 61.5m },
                new HIS_DHST { TREATMENT_ID = 7002, EXECUTE_TIME = 20261210080000, WEIGHT = 45m },
            });
            // Expects the weight of the later of the two records for treatment 7001, ignoring a
            // still later record of another treatment.
            Assert.Equal(60.2m, (decimal)sent["can_nang"]);
        }

        [Theory]
        [InlineData(null, " ", 1)]
        [InlineData("G47", null, 2)]
        [InlineData(null, "Rối loạn giấc ngủ", 2)]
        public void Diagnosis_HasASecondEntryOnlyWithSecondaryCodeOrText(string subCode, string text, int expected)
        {
            JObject sent = Sent(i =>
            {
                i.ListTreatment[0].ICD_SUB_CODE = subCode;
                i.ListTreatment[0].ICD_TEXT = text;
            });
            // A whitespace-only text counts as none. Either a secondary code or a secondary text
            // alone adds the second entry.
            Assert.Equal(expected, sent["chan_doan"].Count());
        }

        [Theory]
        [InlineData(3, "1")]
        [InlineData(1, "2")]
        public void TreatmentForm_IsOneForTreatmentTypeThree(long typeId, string expected)
        {
            // Treatment type 3 is expected as form "1", and any other type as "2".
            Assert.Equal(expected, (string)Sent(i => i.ListTreatment[0].TDL_TREATMENT_TYPE_ID = typeId)["hinh_thuc_dieu_tri"]);
        }

        [Theory]
        [InlineData(20261210235900L, 20261224000100L, 14)]
        [InlineData(null, 20261224000100L, 0)]
        public void FollowUp_IsTheDaysFromDischargeToAppointment(long? outTime, long? appointmentTime, long expected)
        {
            JObject sent = Sent(i =>
            {
                i.ListTreatment[0].OUT_TIME = outTime;
                i.ListTreatment[0].APPOINTMENT_TIME = appointmentTime;
            });
            // From 23:59 to 00:01 fourteen dates later is 13 days and 2 minutes. Expecting 14
            // means calendar dates are counted, and a missing discharge time gives 0.
            Assert.Equal(expected, (long)sent["ngay_tai_kham"]);
        }

        [Theory]
        [InlineData(" ", "0")]
        [InlineData("0912345678", "0912345678")]
        public void Phone_IsZeroWhenNone(string phone, string expected)
        {
            // A whitespace-only phone is expected as "0", not empty.
            Assert.Equal(expected, (string)Sent(i => i.ListTreatment[0].TDL_PATIENT_PHONE = phone)["so_dien_thoai_nguoi_kham_benh"]);
        }

        [Fact]
        public void DosingPeriod_RunsFromPrescribingToTheLatestUseUntilDate()
        {
            // Type 15 has a later use-until date than Input's line, type 17 has none, and group 2
            // has its own date. Each prescription's end is expected from its own lines only.
            Sent(i => i.ListExpMestMedicine.AddRange(new[] { Medicine(1001, 1, 15, 1, 20261220000000), Medicine(1001, 1, 17, 1, null), Medicine(1001, 2, 12, 7, 20261216000000) }));

            foreach (string type in new[] { "y", "n" })
            {
                JToken period = service.Accepted[Code(1001, type)]["dot_dung_thuoc"];
                Assert.Equal("10/12/2026", (string)period["tu_ngay"]);
                Assert.Equal(type == "y" ? "20/12/2026" : "16/12/2026", (string)period["den_ngay"]);
            }
        }

        [Theory]
        [InlineData("Hộp", "Hộp")]
        [InlineData(null, "Viên")]
        public void RequestedItem_TakesItsOwnUnitBeforeTheMedicineTypes(string unitName, string expected)
        {
            // The requested item names type 16, whose service unit 1 supplies the unit when
            // UNIT_NAME is null.
            JObject sent = Sent(i => i.ListReqMety = new List<HIS_SERVICE_REQ_METY> { new HIS_SERVICE_REQ_METY { SERVICE_REQ_ID = 501, MEDICINE_TYPE_ID = 16, AMOUNT = 1, UNIT_NAME = unitName } }, "c");
            Assert.Equal(expected, (string)Assert.Single(sent["thong_tin_don_thuoc"])["don_vi_tinh"]);
        }

        [Fact]
        public void SlipWithoutTreatment_IsSkippedWithNoMessage()
        {
            DataInput input = Input(1001);
            DataInput other = Input(1002);
            other.ListExpMest[0].TDL_TREATMENT_ID = 7002;
            // The slip whose treatment is absent is placed first. It is expected to be skipped
            // silently, without stopping the slip after it.
            input.ListExpMest.InsertRange(0, other.ListExpMest);
            input.ListExpMestMedicine.AddRange(other.ListExpMestMedicine);

            DataResult result = Send(input);

            Assert.Empty(result.ErrorMessage);
            Assert.Equal(new[] { Code(1001, "y") }, result.SuccessCode);
        }
    }
}
