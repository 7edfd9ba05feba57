namespace HIS.ERXConnect
{
    /// <summary>
    /// The middle part of a prescription code: the slip ID in base 36, left-padded with '0' to
    /// 7 characters, so that it is unique within the facility.
    /// </summary>
    public class ERXCode
    {
        private const string DIGITS = "0123456789abcdefghijklmnopqrstuvwxyz";

        public static string Encode(long id)
        {
            string result = "";
            do
            {
                result = DIGITS[(int)(id % 36)] + result;
                id /= 36;
            } while (id > 0);
            return result.PadLeft(7, '0');
        }
    }
}
