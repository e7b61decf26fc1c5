/// <summary>
/// Holds the error codes stored as integers in the request log and the names of the license tables,
/// which DB.GetTableName turns into bracketed SQL names.
/// </summary>
public static class AutoprovConsts
{
    public enum ErrorTypes
    {
        noError = 0,
        missingSchemeGUID,
        missingLICID,
        missingLicenseKey,
        unavailableLicenseScheme,
        expiredLicenseScheme,
        unknownLicenseKey,
        unknownLicenseKeyOrSchemeGUID,
        inactiveLicenseKey,
        activeLicenseKeyWithEmptyTNList,
        licKeyUsedOnOtherComputer,
        licKeyUnregistered
    }

    public enum dbTables
    {
        NinjaLicensingLicense,
        NinjaLicensingLicenseToSchemeRelation,
        NinjaLicensingLicenseToTelephoneRelation
    }
}
