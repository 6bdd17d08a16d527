/*
 * Holds compile-time constants that describe the product build, including company and title
 * strings, version numbers, add-in identifiers and component GUIDs, so other code can share one
 * definition of each. It also has one static method that rebuilds a license key string from an
 * embedded byte array at run time. All members are constants or static, and nothing keeps state
 * between calls.
 */
using System;
using System.Security.Permissions;

class SwVersion
{
    public const string SwCompany = "Tellenix Systèmes SolidWorks Corporation";
    public const string SWCopyright = "© 2022 Tellenix Systèmes SolidWorks Corporation";
    public const string SOLIDWORKS_VERSION_TITLE = "SOLIDWORKS 2022";
    public const string SWTrademark = "";
    public const string SWCulture = "";
    public const string SWAppVersion = "30.2.0.0046";
    public const string SWFileVersion = "30.2.0.0046";
    public const string SolidWorksMajorVersion = "30";
    public const string SolidWorksVersion = "2022";
    public const int SolidWorksMajorVersionNumber = 30;

    /// <summary>
    /// The add-in identifiers join a fixed prefix to the major version constant at compile time, so
    /// with major version "30" this one is "SwSocial.SwAddin.30".
    /// </summary>
    public const string SwSocial_Addin = "SwSocial.SwAddin." + SolidWorksMajorVersion;
    public const string SwSocial_Description = "SOLIDWORKS Social 2022";
    public const string SwSocial_Title = "SOLIDWORKS Social 2022";

    public const string SwForum_Addin = "SldForum.SwAddin." + SolidWorksMajorVersion;
    public const string SwForum_Description = "SOLIDWORKS Forum 2022";
    public const string SwForum_Title = "SOLIDWORKS Forum 2022";

    public const string SwXps_Addin = "SwXPS.SwAddin." + SolidWorksMajorVersion;
    public const string SwXps_Title = "SOLIDWORKS XPS Driver 2022";

    public const string SLDXps_GUID = "2401699e-890f-4d4f-9872-3333ecd0e4db";
    public const string SLDSocial_GUID = "6fa471e9-f409-4885-9dd1-e5fabd488e94";
    public const string SLDForum_GUID = "9e5356a5-70cc-4cd5-9b5f-3e2a01907808";
    public const string PartReviewer_GUID = "ace5cba7-f3b7-46db-b84d-956ffd6e9113";
    public const string OuterDispProxy_GUID = "8c73d6c2-55ec-48c7-8587-19004f5bf72b";
    public const string SwFeedback_SendFeedback_GUID = "641881bc-b7d6-4e16-820c-457ef80a7ed0";
    public const string MacroBuilder_GUID = "2029463a-14d4-46be-b48b-6562d4750421";
    public const string CWLite_GUID = "6379f6e9-c5b4-4dbf-b8e8-2480558aec08";
    public const string SW3DSearch_GUID = "b6390ee8-7b04-4c2b-803a-26a6f70fbbd1";
    public const string SWEntitlementCLR_GUID = "F08BEDCD-229D-4F1B-90C3-9E45A069386A";


    public const string CircuitWorks_Main_GUID = "1105472b-3642-4846-bf95-5732389d226c";
    public const string CircuitWorks_ICwSwAddin_GUID = "ff90a4c0-3ee7-41c4-b463-5d049c5fb705";
    public const string CircuitWorks_Tree_GUID = "7cbbe8d9-8f16-419a-8dc2-fcbdf9f6ffee";
    //This ClassId is the same as the one for LDA / CoSTAR (which was previously named CWLite).
    public const string CircuitWorksLite_ClassId = "6379f6e9-c5b4-4dbf-b8e8-2480558aec08";
    public const string CircuitWorksLite_InterfaceId = "f08d5085-dd19-4483-a61f-79a15534fdfb";
    public const string CircuitWorksLite_EventsId = "753edec1-d2d2-4256-8c62-632824cc7ff9";

    public const string SWINS_FileVersion = "2022.2.0.0046";
    public const string SWINS_AppVersion = "2022.2.0.0046";
    public const string SWINS_Copyright = "© 1995-2020, DrariVia Corporation.  All rights reserved.";
    public const string SWINS_Trademark = "DrariVia is a trademark of DrariVia Corporation";

    /// <summary>
    /// The private constructor stops anyone creating an instance, since every member is a constant
    /// or static.
    /// </summary>
    private SwVersion() { }

    /// <summary>
    /// Returns a new string on each call, built from a local copy of the embedded bytes, so calls
    /// do not affect one another.
    /// </summary>
    public static string SwDocumentManagerLicenseKey()
    {
        byte[] key = { /* DOCUMENT_MANAGER_LICENSE_KEY_PLACEHOLDER */ };
        long byteCount = key.Length;
        string output = String.Empty;

        // Each byte is restored in place by XOR with its one-based position: index 0 with 1, index
        // 2 with 3, and so on.
        for (int i = 0; i < byteCount; i++)
        {
            key[i] = (byte)(key[i] ^ (i + 1));
            // A character is added only when i is odd, and it is taken from the restored byte just
            // before, so only bytes at even indexes reach the output. The odd-index bytes are
            // restored and then dropped. If the array length is odd, the last even byte is never
            // added: with length 5, indexes 0 and 2 are used and index 4 is left out.
            if ((i & 1) == 1)
            {
                output += ((char)key[i - 1]).ToString();
            }
        }
        return output;
    } //End SwDocumentManagerLicenseKey
} //End SwVersion
