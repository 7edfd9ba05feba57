using System.Collections.Generic;
using MOS.EFMODEL.DataModels;

namespace HIS.ERXConnect
{
    /// <summary>
    /// What the hospital system hands to SendPrescription: the service address, the facility's
    /// account and the slips with everything needed to build their prescriptions.
    /// </summary>
    public class DataInput
    {
        public string Url { get; set; }
        public string MediOrgCode { get; set; }
        public string HospitalLoginname { get; set; }
        public string HospitalPassword { get; set; }
        public List<HIS_EMPLOYEE> ListEmplyee { get; set; }
        public List<HIS_EXP_MEST> ListExpMest { get; set; }
        public List<V_HIS_EXP_MEST_MEDICINE_2> ListExpMestMedicine { get; set; }
        public List<HIS_SERVICE_REQ_METY> ListReqMety { get; set; }
        public List<HIS_DHST> ListDhst { get; set; }
        public List<HIS_TREATMENT> ListTreatment { get; set; }
        public List<HIS_MEDICINE_TYPE> ListMedicineType { get; set; }
        public List<HIS_SERVICE_UNIT> ListServiceUnit { get; set; }
    }
}
