/*
 * Holds the signed-in user's identity fields as a data contract, so every field is serialized by
 * its field name.
 */
using System;
using System.Runtime.Serialization;

namespace loginManagerCore
{
    [DataContract()]
    public class LoggedInUser
    {
        [DataMember()]
        public String strUserName;

        [DataMember()]
        public String strUserFirstName;

        [DataMember()]
        public String strUserLastName;

        [DataMember()]
        public String strUserRowId;

        [DataMember()]
        public String strIdpUrl;

        [DataMember()]
        public String strADAliasName;

        [DataMember()]
        public String strDomainName;

        /// <summary>
        /// Fields start as empty strings rather than null. The data contract serializer does not
        /// run this constructor, so fields missing from incoming data stay null.
        /// </summary>
        public LoggedInUser()
        {
            strUserName = "";
            strUserFirstName = "";
            strUserLastName = "";
            strUserRowId = "";
            strIdpUrl = "";
            strADAliasName = "";
            strDomainName = "";
        }
    }
}
