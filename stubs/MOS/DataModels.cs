// Stand-in for the hospital system's entity classes (MOS.EFMODEL.DataModels), which can't be had:
// only the properties that HIS.ERXConnect reads.
namespace MOS.EFMODEL.DataModels
{
    public class HIS_EMPLOYEE
    {
        public string LOGINNAME { get; set; }
        public string ERX_LOGINNAME { get; set; }
        public string ERX_PASSWORD { get; set; }
    }

    public class HIS_EXP_MEST
    {
        public long ID { get; set; }
        public string REQ_LOGINNAME { get; set; }
        public long SERVICE_REQ_ID { get; set; }
        public long TDL_TREATMENT_ID { get; set; }
        public string DESCRIPTION { get; set; }
        public long? TDL_INTRUCTION_TIME { get; set; }
    }

    public class V_HIS_EXP_MEST_MEDICINE_2
    {
        public long EXP_MEST_ID { get; set; }
        public long? MEDICINE_GROUP_ID { get; set; }
        public long? TDL_MEDICINE_TYPE_ID { get; set; }
        public string ACTIVE_INGR_BHYT_NAME { get; set; }
        public string MEDICINE_TYPE_CODE { get; set; }
        public string MEDICINE_TYPE_NAME { get; set; }
        public string TUTORIAL { get; set; }
        public decimal AMOUNT { get; set; }
        public long TDL_SERVICE_UNIT_ID { get; set; }
        public long? USE_TIME_TO { get; set; }
    }

    public class HIS_SERVICE_REQ_METY
    {
        public long SERVICE_REQ_ID { get; set; }
        public long MEDICINE_TYPE_ID { get; set; }
        public decimal AMOUNT { get; set; }
        public string UNIT_NAME { get; set; }
        public string TUTORIAL { get; set; }
    }

    public class HIS_DHST
    {
        public long TREATMENT_ID { get; set; }
        public long EXECUTE_TIME { get; set; }
        public decimal? WEIGHT { get; set; }
    }

    public class HIS_TREATMENT
    {
        public long ID { get; set; }
        public string TDL_PATIENT_NAME { get; set; }
        public string TDL_PATIENT_ADDRESS { get; set; }
        public long TDL_PATIENT_GENDER_ID { get; set; }
        public long TDL_PATIENT_DOB { get; set; }
        public string TDL_PATIENT_PHONE { get; set; }
        public string TDL_PATIENT_CCCD_NUMBER { get; set; }
        public string TDL_PATIENT_RELATIVE_NAME { get; set; }
        public string TDL_PATIENT_RELATIVE_MOBILE { get; set; }
        public string TDL_PATIENT_RELATIVE_PHONE { get; set; }
        public string TDL_PATIENT_RELATIVE_ADDRESS { get; set; }
        public string TDL_HEIN_CARD_NUMBER { get; set; }
        public string ADVISE { get; set; }
        public string ICD_CODE { get; set; }
        public string ICD_NAME { get; set; }
        public string ICD_SUB_CODE { get; set; }
        public string ICD_TEXT { get; set; }
        public long TDL_TREATMENT_TYPE_ID { get; set; }
        public long? APPOINTMENT_TIME { get; set; }
        public long? OUT_TIME { get; set; }
    }

    public class HIS_MEDICINE_TYPE
    {
        public long ID { get; set; }
        public long? MEDICINE_LINE_ID { get; set; }
        public string ACTIVE_INGR_BHYT_NAME { get; set; }
        public string MEDICINE_TYPE_CODE { get; set; }
        public string MEDICINE_TYPE_NAME { get; set; }
        public long TDL_SERVICE_UNIT_ID { get; set; }
    }

    public class HIS_SERVICE_UNIT
    {
        public long ID { get; set; }
        public string SERVICE_UNIT_NAME { get; set; }
    }
}
