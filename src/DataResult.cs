/*
 * Gathers sent prescription codes and error texts; both lists start empty, so callers can loop
 * without null checks.
 */
using System.Collections.Generic;

namespace HIS.ERXConnect
{
    public class DataResult
    {
        public List<string> ErrorMessage { get; set; }
        public List<string> SuccessCode { get; set; }

        public DataResult()
        {
            ErrorMessage = new List<string>();
            SuccessCode = new List<string>();
        }
    }
}
