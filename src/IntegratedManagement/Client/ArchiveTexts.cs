namespace IntegratedManagement.Client;

/// <summary>
/// Texts of the service-archive pages, by area (Locales.Current.Archive.X, Locales.Current.Common.X).
/// Their texts are not known: each returns its own name.
/// </summary>
internal static class Locales
{
    internal static LocaleTexts Current { get; } = new();
}

internal sealed class LocaleTexts
{
    public ArchiveLocaleTexts Archive { get; } = new();
    public CommonLocaleTexts Common { get; } = new();
}

internal sealed class ArchiveLocaleTexts
{
    public string All => StringAssets.vm(); // the first stat card's key, the one a category switch sets
    public string ByDate => nameof(ByDate);
    public string Category => nameof(Category);
    public string CategoryRequired => nameof(CategoryRequired);
    public string Customer => nameof(Customer);
    public string EditCatalog => nameof(EditCatalog);
    public string Empty => nameof(Empty);
    public string Equipment => nameof(Equipment);
    public string Expired => nameof(Expired);
    public string ExpiresSoon => nameof(ExpiresSoon);
    public string ExportCurrent => nameof(ExportCurrent);
    public string NewEquipment => nameof(NewEquipment);
    public string Operations => nameof(Operations);
    public string Query => nameof(Query);
    public string Scrapped => nameof(Scrapped);
    public string Subtitle => nameof(Subtitle);
    public string SyncModule => nameof(SyncModule);
    public string Title => nameof(Title);
    public string Total => nameof(Total);
    public string Valid => nameof(Valid);
}

internal sealed class CommonLocaleTexts
{
    public string All => nameof(All);
    public string Archive => nameof(Archive);
    public string None => nameof(None);
    public string Reset => nameof(Reset);
    public string Unnamed => nameof(Unnamed);
}

/// <summary>Traditional-Chinese texts of the archive pages; each returns its own name.</summary>
internal static class ZhTw
{
    internal static string ZH_TW_2EA76B72 => nameof(ZH_TW_2EA76B72);
}

/// <summary>
/// Texts of the archive detail and its import dialogs (ServiceArchivePage.Actions, as BA). Each
/// returns its own name; the ones that take values add them.
/// </summary>
internal static class StringAssets
{
    /// <summary>The status texts an archive can be moved to; the first is the cancelled state.</summary>
    internal static string[] BAq() => [nameof(BAq)];
    internal static string BBQ() => nameof(BBQ);
    internal static string BBY() => nameof(BBY);
    internal static string BBZ() => nameof(BBZ);
    internal static string BBz() => nameof(BBz);
    internal static string BbA() => nameof(BbA);
    internal static string BbB() => nameof(BbB);
    internal static string BbC() => nameof(BbC);
    internal static string BbD() => nameof(BbD);
    internal static string BbE() => nameof(BbE);
    internal static string BbF() => nameof(BbF);
    internal static string BbG() => nameof(BbG);
    internal static string BbH() => nameof(BbH);
    internal static string Bba() => nameof(Bba);
    internal static string Bbb() => nameof(Bbb);
    internal static string Bbc() => nameof(Bbc);
    internal static string Bbd() => nameof(Bbd);
    internal static string Bbe() => nameof(Bbe);
    internal static string Bbf() => nameof(Bbf);
    internal static string Bbg() => nameof(Bbg);
    internal static string BuK(int updated, int errors, string firstError) => $"{nameof(BuK)} {updated} {errors} {firstError}";
    internal static string BuL(int updated) => $"{nameof(BuL)} {updated}";
    internal static string Fe() => nameof(Fe);
    internal static string Fx() => nameof(Fx);
    internal static string IY() => nameof(IY);
    internal static string It() => nameof(It);
    internal static string JE() => nameof(JE);
    internal static string Rv() => nameof(Rv);
    internal static string Rw() => nameof(Rw);
    internal static string Th() => nameof(Th);
    internal static string Vr() => nameof(Vr);
    internal static string aVe() => nameof(aVe);
    internal static string aYm() => nameof(aYm);
    internal static string aYp() => nameof(aYp);
    internal static string ajL() => nameof(ajL);
    internal static string aja() => nameof(aja);
    internal static string atI() => nameof(atI);
    internal static string fH() => nameof(fH);
    internal static string jx() => nameof(jx);
    internal static string rG() => nameof(rG);
    internal static string vm() => nameof(vm);
    internal static string yL() => nameof(yL);
}

/// <summary>
/// Texts, states and address parts of the archive import and the official-document files. Each
/// returns its own name, except the file-dialog filter.
/// </summary>
internal static class ei
{
    internal static string BN => nameof(BN);
    internal static string BO => nameof(BO);
    // A file-dialog filter needs a description and a pattern: the plainest valid one.
    internal static string BP => "*.*|*.*";
    internal static string BQ => nameof(BQ);
    internal static string HM => nameof(HM);
    internal static string Ql => ".pdf"; // file extension: a received document (previewed as a PDF)
    internal static string S => nameof(S);
    internal static string cV => nameof(cV);
    internal static string dI => nameof(dI);
    internal static string dJ => nameof(dJ);
    internal static string dO => nameof(dO);
    internal static string eO => nameof(eO);
    internal static string eX => nameof(eX);
    internal static string eY => nameof(eY);
    internal static string rb => nameof(rb);
    internal static string vI => nameof(vI);
    internal static string vJ => nameof(vJ);
    internal static string vK => nameof(vK);
    internal static string vL => nameof(vL);
    internal static string vM => nameof(vM);
    internal static string vN => nameof(vN);
    internal static string vO => nameof(vO);
    internal static string vh => nameof(vh);
    internal static string vi => nameof(vi);
    internal static string vj => nameof(vj);
    internal static string vk => nameof(vk);
    internal static string vl => nameof(vl);
    internal static string vm => nameof(vm);
    internal static string vn => nameof(vn);
    internal static string zJ => nameof(zJ);
}

/// <summary>The archive status filters the list sends (ServiceArchivePage.Loading).</summary>
internal static class ArchiveStatus
{
    internal const string Abnormal = nameof(Abnormal);
    internal const string Stopped = nameof(Stopped);
    internal const string Scrapped = nameof(Scrapped);
}

/// <summary>Keys, kinds and value types of the archive category fields the editor treats specially.</summary>
internal static class ArchiveFieldKeys
{
    internal const string Image = nameof(Image);
    internal const string Name = nameof(Name);
    internal const string Exception = nameof(Exception);
    internal const string Number = nameof(Number);
}

/// <summary>The kind of the fields every category has: the kind the category editor gives them.</summary>
internal static class ArchiveFieldKinds
{
    internal static string Common => baa.dvb.hT();
}

/// <summary>
/// The value types the editor treats specially, as the category editor offers them: a date, and
/// the wide multi-line text.
/// </summary>
internal static class ArchiveFieldTypes
{
    internal static string MultiSelect => baa.dvb.FS();
    internal static string Date => baa.dvb.eV();
    internal const string Integer = nameof(Integer);
}

internal static class DocumentFieldKind
{
    internal const string Attachment = nameof(Attachment);
}

internal static class ArchiveCustomerMessages
{
    internal static string MissingTitle => nameof(MissingTitle);
}

/// <summary>The menu paths of the three form libraries the service-archive hub opens.</summary>
internal static class ServiceArchiveApi
{
    internal static string TrademarkPath => nameof(TrademarkPath);
    internal static string PatentPath => nameof(PatentPath);
    internal static string OtherPath => nameof(OtherPath);
}

/// <summary>The reminder period of an archive category, as the category list shows it.</summary>
internal static class ArchiveCategoryPeriodAppText
{
    internal static string ToKorean(int months) => $"{nameof(ToKorean)} {months}";
}
