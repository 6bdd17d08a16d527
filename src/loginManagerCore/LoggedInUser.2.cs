using System.Runtime.Serialization;

namespace loginManagerCore
{

    [DataContract]
    public class LoggedInUser
    {
        [DataMember]
        public string strUserName;
        [DataMember]
        public string strUserFirstName;
        [DataMember]
        public string strUserLastName;
        [DataMember]
        public string strUserRowId;
        [DataMember]
        public string strIdpUrl;
        [DataMember]
        public string strADAliasName;
        [DataMember]
        public string strDomainName;

        public LoggedInUser()
        {
            this.strUserName = "";
            this.strUserFirstName = "";
            this.strUserLastName = "";
            this.strUserRowId = "";
            this.strIdpUrl = "";
            this.strADAliasName = "";
            this.strDomainName = "";
        }
    }
}
