namespace eDeklaracje
{
    /// <summary>
    /// Error numbers reported to callers as (int) of the value; each name carries its number.
    /// </summary>
    public enum ErrorCode
    {
        E01NieWybranoCertyfikatu = 1,
        E02NieZnalezionoCertyfikatu = 2,
        E03BrakKluczaPrywatnego = 3,
        E04BrakDokumentu = 4,
        E05BrakCertyfikatu = 5,
        E06DokumentXmlNiePrzeszedlWalidacji = 6,
        E07NiepoprawnyCertyfikatSsl = 7,
        E08ProblemZSchemaXSD = 8
    }
}
