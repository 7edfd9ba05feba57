// Stand-in for the national e-prescription service, which can't be had: a small JSON-over-HTTP
// server with the accounts of a file, that signs facilities and doctors in, adds doctors to a
// facility, checks prescriptions and keeps those it accepts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ERXServer
{
    public class ERXService
    {
        private readonly Dictionary<string, string> facilities;
        private readonly Dictionary<string, string> doctors;
        private readonly HashSet<string> addedDoctors = new HashSet<string>();
        // token -> facility code, or facility code and doctor code joined by '/'
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private HttpListener listener;

        /// <summary>The accepted prescriptions by ma_don_thuoc.</summary>
        public Dictionary<string, JObject> Accepted { get; } = new Dictionary<string, JObject>();

        public ERXService(string accountsFile)
        {
            JObject accounts = JObject.Parse(File.ReadAllText(accountsFile));
            facilities = accounts["co_so_kham_chua_benh"].ToObject<Dictionary<string, string>>();
            doctors = accounts["bac_si"].ToObject<Dictionary<string, string>>();
        }

        public void Start(string prefix)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                int status = 200;
                object answer;
                try
                {
                    JObject body = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    string auth = context.Request.Headers["Authorization"] ?? "";
                    tokens.TryGetValue(auth.StartsWith("Bearer ") ? auth.Substring(7) : "", out string account);
                    answer = Answer(context.Request.Url.AbsolutePath, body, account, ref status);
                }
                catch (JsonException ex)
                {
                    status = 400;
                    answer = new { error = "Dữ liệu không hợp lệ: " + ex.Message };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private object Answer(string path, JObject body, string account, ref int status)
        {
            string facility = (string)body["ma_lien_thong_co_so_kham_chua_benh"];
            string doctor = (string)body["ma_lien_thong_bac_si"];
            string password = (string)body["password"];
            switch (path)
            {
                case "/api/auth/dang-nhap-co-so-kham-chua-benh":
                    if (facility == null || !facilities.TryGetValue(facility, out string facilityPassword) || facilityPassword != password)
                    {
                        status = 401;
                        return new { error = "Mã liên thông cơ sở khám chữa bệnh hoặc mật khẩu không đúng" };
                    }
                    return NewToken(facility);
                case "/api/auth/dang-nhap-bac-si":
                    if (doctor == null || !doctors.TryGetValue(doctor, out string doctorPassword) || doctorPassword != password)
                    {
                        status = 401;
                        return new { error = "Mã liên thông bác sĩ hoặc mật khẩu không đúng" };
                    }
                    if (!addedDoctors.Contains(facility + "/" + doctor))
                    {
                        status = 401;
                        return new { error = "Bác sĩ chưa được thêm vào cơ sở khám chữa bệnh" };
                    }
                    return NewToken(facility + "/" + doctor);
                case "/api/v1/them-bac-si":
                    if (account == null || account.Contains("/"))
                    {
                        status = 401;
                        return new { error = "Chưa đăng nhập cơ sở khám chữa bệnh" };
                    }
                    if (doctor == null || !doctors.ContainsKey(doctor))
                    {
                        status = 422;
                        return new { error = new Dictionary<string, string[]> { { "ma_lien_thong_bac_si", new[] { "Mã liên thông bác sĩ không tồn tại" } } } };
                    }
                    addedDoctors.Add(account + "/" + doctor);
                    return new { success = true, message = "Thêm bác sĩ thành công" };
                case "/api/v1/gui-don-thuoc":
                    if (account == null || !account.Contains("/"))
                    {
                        status = 401;
                        return new { error = "Chưa đăng nhập bác sĩ" };
                    }
                    return Prescription(body, ref status);
                default:
                    status = 404;
                    return new { error = "Không tìm thấy " + path };
            }
        }

        private object NewToken(string account)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = account;
            return new { token, token_type = "Bearer" };
        }

        private object Prescription(JObject body, ref int status)
        {
            Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();
            Action<string, string> fail = (field, message) =>
            {
                if (!errors.ContainsKey(field)) errors[field] = new List<string>();
                errors[field].Add(message);
            };
            foreach (string field in new[] { "ma_don_thuoc", "ho_ten_benh_nhan", "ngay_gio_ke_don" })
            {
                if (String.IsNullOrWhiteSpace((string)body[field])) fail(field, "không được để trống");
            }
            if (!new[] { "c", "n", "h", "y" }.Contains((string)body["loai_don_thuoc"])) fail("loai_don_thuoc", "không hợp lệ");
            if (!new[] { "1", "2", "3" }.Contains((string)body["gioi_tinh"])) fail("gioi_tinh", "không hợp lệ");
            if (!(body["chan_doan"] is JArray chanDoan) || chanDoan.Count == 0) fail("chan_doan", "không được để trống");
            JArray lines = body["thong_tin_don_thuoc"] as JArray;
            if (lines == null || lines.Count == 0) fail("thong_tin_don_thuoc", "không được để trống");
            for (int i = 0; lines != null && i < lines.Count; i++)
            {
                if (String.IsNullOrWhiteSpace((string)lines[i]["ma_thuoc"])) fail("thong_tin_don_thuoc." + i + ".ma_thuoc", "không được để trống");
            }
            if (errors.Count > 0)
            {
                status = 422;
                return new { error = errors };
            }
            string code = (string)body["ma_don_thuoc"];
            if (Accepted.ContainsKey(code))
            {
                status = 422;
                return new { error = new { ma_don_thuoc = "Mã đơn thuốc đã tồn tại" } };
            }
            Accepted[code] = body;
            Console.WriteLine(body.ToString(Formatting.None));
            return new { success = "Gửi đơn thuốc thành công" };
        }
    }
}
