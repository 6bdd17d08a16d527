internal class SwVersion
{
    public const string SwCompany = "Tellenix Systèmes SolidWorks Corporation";

    public const string SWCopyright = "© 2021 Tellenix Systèmes SolidWorks Corporation";

    public const string SOLIDWORKS_VERSION_TITLE = "SOLIDWORKS 2021";

    public const string SWTrademark = "";

    public const string SWCulture = "";

    public const string SWAppVersion = "29.5.0.0070";

    public const string SWFileVersion = "29.5.0.0070";

    public const string SolidWorksMajorVersion = "29";

    public const string SolidWorksVersion = "2021";

    /// <summary>
    /// Numeric counterpart of SolidWorksMajorVersion, for use where an int comparison is needed
    /// instead of parsing the string.
    /// </summary>
    public const int SolidWorksMajorVersionNumber = 29;

    /// <summary>
    /// The add-in identifiers end in the same major number as SolidWorksMajorVersion, so a major
    /// version change means editing each of them too.
    /// </summary>
    public const string SwSocial_Addin = "SwSocial.SwAddin.29";

    public const string SwSocial_Description = "SOLIDWORKS Social 2021";

    public const string SwSocial_Title = "SOLIDWORKS Social 2021";

    public const string SwForum_Addin = "SldForum.SwAddin.29";

    public const string SwForum_Description = "SOLIDWORKS Forum 2021";

    public const string SwForum_Title = "SOLIDWORKS Forum 2021";

    public const string SwXps_Addin = "SwXPS.SwAddin.29";

    public const string SwXps_Title = "SOLIDWORKS XPS Driver 2021";

    public const string SLDXps_GUID = "5f37be87-0390-4eb1-a814-18c55ea973f5";

    public const string SLDSocial_GUID = "0eb0b888-e03d-4760-8468-523e2767b122";

    public const string SLDForum_GUID = "b0555c5c-1ed9-4ea0-9cd9-d49313598240";

    public const string PartReviewer_GUID = "340d7bca-4d49-4e56-9c37-e6f34716ee09";

    public const string OuterDispProxy_GUID = "85a1ac2d-4f4b-413b-a22d-55f2bcd4d466";

    public const string SwFeedback_SendFeedback_GUID = "1d523a78-d927-4b16-b148-4717d0f5ad65";

    public const string MacroBuilder_GUID = "e7e8c5f8-201b-4cf9-8f9a-ccfc8fcb5e6f";

    public const string CWLite_GUID = "83c7a52a-55b8-4680-811c-f7459a134520";

    public const string SW3DSearch_GUID = "55A91303-760B-4627-9B25-8859375055D1";

    public const string SWEntitlementCLR_GUID = "3D2792AE-4117-47C3-9D13-B7BF0192E5A7";

    public const string CircuitWorks_Main_GUID = "5e6101b7-36e1-4566-9224-7418bc9379bd";

    public const string CircuitWorks_ICwSwAddin_GUID = "7db34ff7-3e06-4d0f-be06-24f45d748b75";

    public const string CircuitWorks_Tree_GUID = "75097d92-fa0a-40de-8bea-4cf94b7f671e";

    /// <summary>
    /// Holds the same value as CWLite_GUID, so the two must be kept in step.
    /// </summary>
    public const string CircuitWorksLite_ClassId = "83c7a52a-55b8-4680-811c-f7459a134520";

    public const string CircuitWorksLite_InterfaceId = "75c17058-4743-46d6-987c-9dc847ba071f";

    public const string CircuitWorksLite_EventsId = "91c3da89-0f74-4d58-a103-c4b7505ae56f";

    public const string SWINS_FileVersion = "2021.5.0.0070";

    public const string SWINS_AppVersion = "2021.5.0.0070";

    public const string SWINS_Copyright = "© 1995-2021, DrariVia Corporation.  All rights reserved.";

    public const string SWINS_Trademark = "DrariVia is a trademark of DrariVia Corporation";


    /// <summary>
    /// The private constructor blocks instantiation, so every member is reached statically.
    /// </summary>
    private SwVersion()
    {
    }
    public static string SwDocumentManagerLicenseKey()
    {
        // encoded license key placeholder
        byte[] list = new byte[] { 0x00, 0x00 };

        long ArrayLen = list.Length;

        string LicenseKey = string.Empty;

        for (int i = 0; i < ArrayLen; i++)
        {
            // XOR with the 1-based position, so a 0x43 at index 0 becomes 0x42 ('B').
            list[i] = (byte)((int)list[i] ^ (i + 1));
            // Each pair is finished on its odd index, which appends the decoded even-index byte
            // and discards the odd one. With an odd length, the last byte is never appended, and
            // an empty array returns an empty string.
            if ((i & 1) == 1)
            {
                LicenseKey += ((char)list[i - 1]);
            }
        }

        return LicenseKey;
    }
}
