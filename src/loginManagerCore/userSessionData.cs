using System;
using System.Xml.Serialization;

namespace loginManagerCore {
    /// <summary> Session data of a single user. </summary>
    [Serializable()]
    public class userSessionData {
        /// <summary> User name. </summary>
        public string username = null;
        /// <summary> User first name. </summary>
        public string firstname = null;
        /// <summary> User last name. </summary>
        public string lastname = null;
        /// <summary> Row id of the user. </summary>
        public string rowId = null;
        /// <summary> The user alias name. </summary>
        public string aliasName = null;
        /// <summary> The user password, not serialized. </summary>
        [XmlIgnore()]
        public string password = null;
        /// <summary> The access token. </summary>
        public string accessToken = null;
        /// <summary> The refresh token. </summary>
        public string refreshToken = null;
        /// <summary> Machine ID. </summary>
        public string machineId = null;
        /// <summary> If set, this user is logged in. </summary>
        public bool isLoggedIn = false;
        /// <summary> The identity provider's URL. </summary>
        public string idpUrl = null;
        /// <summary> The cookie domain. </summary>
        public string cookiedomain = null;
    }
}
