/*
 * Posts a request to the e-prescription service for one doctor and signs in again on every call,
 * because no token is kept between calls. CreateRequest calls LoginDoctor. On a blank token it
 * signs the facility in, asks for the doctor to be added, logs that answer and retries the
 * doctor's sign-in. When a sign-in still yields no token, that sign-in's body is read as T and
 * returned in place of a result. The request itself goes out only with a doctor token. Every body
 * goes through Read, whose ObjectConverter shapes values typed object.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using HIS.ERXConnect.Model;
using Inventec.Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HIS.ERXConnect.Base
{
    /// <summary>
    /// Client of the e-prescription service: signs the doctor in (adding the doctor to the
    /// facility first when needed), then sends the request with the doctor's token.
    /// </summary>
    internal class ApiConsumer
    {
        /// <summary>
        /// Shared by every instance. The Authorization header is set on each HttpRequestMessage,
        /// not on the client, so one doctor's token never carries over to another's request.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        private readonly string url;
        private readonly string loginname;
        private readonly string password;
        private readonly string hospitalLoginname;
        private readonly string hospitalPassword;

        public ApiConsumer(string url, string loginname, string password, string hospitalLoginname, string hospitalPassword)
        {
            this.url = url.TrimEnd('/');
            this.loginname = loginname;
            this.password = password;
            this.hospitalLoginname = hospitalLoginname;
            this.hospitalPassword = hospitalPassword;
        }

        /// <summary>
        /// Each step is a blocking POST. A body that is not valid JSON makes Read throw, and a
        /// failed connection throws from Post; either exception leaves this method.
        /// </summary>
        public T CreateRequest<T>(string requestUri, object data)
        {
            string login = LoginDoctor();
            ResultLogin resultLogin = Read<ResultLogin>(login);
            // A blank token is handled as "doctor not yet added", but a wrong password also gives
            // one. The doctor is then added and the retry fails, so the caller gets the retry's
            // refusal body.
            if (String.IsNullOrWhiteSpace(resultLogin.token))
            {
                // Bác sĩ chưa được thêm vào cơ sở: đăng nhập cơ sở, thêm bác sĩ rồi đăng nhập lại
                dang_nhap_co_so_kham_chua_benh dang_nhap_co_so = new dang_nhap_co_so_kham_chua_benh();
                dang_nhap_co_so.ma_lien_thong_co_so_kham_chua_benh = hospitalLoginname;
                dang_nhap_co_so.password = hospitalPassword;
                // No login is passed, so this request goes out without an Authorization header.
                string hospital = Post("/api/auth/dang-nhap-co-so-kham-chua-benh", dang_nhap_co_so, null);
                ResultLogin resultHospital = Read<ResultLogin>(hospital);
                if (String.IsNullOrWhiteSpace(resultHospital.token))
                {
                    // The facility's refusal body is returned as T so the caller can read its
                    // error text.
                    return Read<T>(hospital);
                }
                them_bac_si them_bac_si = new them_bac_si();
                them_bac_si.ma_lien_thong_bac_si = loginname;
                // The add result is not checked. Whether adding worked shows only through the
                // second sign-in, and resultAdd is only logged.
                ResultAdd resultAdd = Read<ResultAdd>(Post("/api/v1/them-bac-si", them_bac_si, resultHospital));
                LogSystem.Info(LogUtil.TraceData(LogUtil.GetMemberName(() => resultAdd), resultAdd));
                login = LoginDoctor();
                resultLogin = Read<ResultLogin>(login);
                if (String.IsNullOrWhiteSpace(resultLogin.token))
                {
                    return Read<T>(login);
                }
            }
            // Only reached with a non-blank doctor token, either from the first sign-in or from
            // the retry.
            return Read<T>(Post(requestUri, data, resultLogin));
        }

        /// <summary>
        /// Sends the facility code along with the doctor's, so the token is for this doctor at this
        /// facility.
        /// </summary>
        private string LoginDoctor()
        {
            dang_nhap_bac_si dang_nhap_bac_si = new dang_nhap_bac_si();
            dang_nhap_bac_si.ma_lien_thong_bac_si = loginname;
            dang_nhap_bac_si.ma_lien_thong_co_so_kham_chua_benh = hospitalLoginname;
            dang_nhap_bac_si.password = password;
            return Post("/api/auth/dang-nhap-bac-si", dang_nhap_bac_si, null);
        }

        /// <summary>
        /// POSTs data as JSON and returns the answer's body whatever the status: the service
        /// answers a refusal with a 4xx status and a JSON body.
        /// </summary>
        private string Post(string requestUri, object data, ResultLogin login)
        {
            // The status code is never read. A 4xx refusal comes back as an ordinary body, and
            // only a failed send or read throws.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url + requestUri))
            {
                // The data is serialized with default settings, so null properties go out as JSON
                // null rather than being left out.
                request.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                if (login != null)
                {
                    // Without validation the header value is passed as it is, e.g. token_type
                    // "Bearer" and token "abc" give "Bearer abc".
                    request.Headers.TryAddWithoutValidation("Authorization", login.token_type + " " + login.token);
                }
                using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                {
                    // The body is read to a string before the response is disposed.
                    return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
        }

        private static T Read<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, new ObjectConverter());
        }

        /// <summary>
        /// Reads a property typed object as the processor tests it: a JSON object as
        /// Dictionary&lt;string, object&gt;, an array as List&lt;string&gt;, a string as string.
        /// </summary>
        private class ObjectConverter : JsonConverter
        {
            /// <summary>
            /// With CanWrite false the serializer never calls WriteJson, so this converter only
            /// affects reading.
            /// </summary>
            public override bool CanWrite { get { return false; } }

            /// <summary>
            /// Applies wherever the target type is object, including values inside the dictionaries
            /// that ToObject builds. Typed members are read normally.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(object);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return ToObject(JToken.Load(reader));
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            private static object ToObject(JToken token)
            {
                switch (token.Type)
                {
                    case JTokenType.Object:
                        // Recurses into nested objects. For example, {"error":{"gioi_tinh":["x"]}}
                        // gives a dictionary whose "gioi_tinh" entry is a List<string>.
                        return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToObject(p.Value));
                    case JTokenType.Array:
                        // Each array item becomes its ToString text. A string item gives its plain
                        // value, but an object inside an array becomes JSON text, not a
                        // dictionary.
                        return token.Select(t => t.ToString()).ToList();
                    default:
                        // Plain values come back unwrapped. Under default reader settings,
                        // integers arrive as long and decimals as double.
                        return ((JValue)token).Value;
                }
            }
        }
    }
}
