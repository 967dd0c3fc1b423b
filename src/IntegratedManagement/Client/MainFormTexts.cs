namespace IntegratedManagement.Client;

/// <summary>
/// baa.dvb under another name (the main window's side bar, header and notices read it,
/// strings.md A.1): each member hands on to the getter of the same name.
/// </summary>
internal static class Fields
{
    internal static string adj() => baa.dvb.adj();
    internal static string adJ() => baa.dvb.adJ();
    internal static string adk() => baa.dvb.adk();
    internal static string adK() => baa.dvb.adK();
    internal static string adl() => baa.dvb.adl();
    internal static string adL() => baa.dvb.adL();
    internal static string adM() => baa.dvb.adM();
    internal static string aDs() => baa.dvb.aDs();
    internal static string aDT() => baa.dvb.aDT();
    internal static string aDu() => baa.dvb.aDu();
    internal static string dI() => baa.dvb.dI();
    internal static string eH() => baa.dvb.eH();
    internal static string Hb() => baa.dvb.Hb();
    internal static string kB() => baa.dvb.kB();
    internal static string Lp() => baa.dvb.Lp();
    internal static string Lq() => baa.dvb.Lq();
    internal static string rD() => baa.dvb.rD();
    internal static string rS() => baa.dvb.rS();
    internal static string ru() => baa.dvb.ru();
    internal static string tB() => baa.dvb.tB();
    internal static string tE() => baa.dvb.tE();
    internal static string TS() => baa.dvb.TS();
    internal static string Tw() => baa.dvb.Tw();
    internal static string TW() => baa.dvb.TW();
    internal static string UL() => baa.dvb.UL();
    internal static string VB() => baa.dvb.VB();
    internal static string wS() => baa.dvb.wS();
}

/// <summary>The main window's texts that MainForm.Handlers reads (a text holder: each is its own name).</summary>
internal static class ChineseLocale
{
    internal static class 中文
    {
        internal static string 页面路径 => nameof(页面路径);
        internal static string 页面标题 => nameof(页面标题);
        internal static string Bf => nameof(Bf);
        internal static string 桌面端已下载到工作目录外挂模块 => nameof(桌面端已下载到工作目录外挂模块);
        internal static string 外挂版本升级 => nameof(外挂版本升级);
        internal static string 已请求工作目录外更新 => nameof(已请求工作目录外更新);
        internal static string 开发加载失败 => nameof(开发加载失败);
        internal static string Dmis_首页 => nameof(Dmis_首页);
        internal static string 首页 => nameof(首页);
    }
}

/// <summary>The main window's texts (each its own name) and the updater's product code.</summary>
internal static partial class UiText
{
    internal static string FontFamilyName() => nameof(FontFamilyName);
    internal static string NativeModuleMessage() => nameof(NativeModuleMessage);
    /// <summary>The product code SoftwareUpdateInstaller accepts for this program (a code, not a text).</summary>
    internal static string UpdaterProductName() => "client";
    internal static string UpdaterExecutableName() => nameof(UpdaterExecutableName);
    internal static string UpdateFailedTitle() => nameof(UpdateFailedTitle);
    internal static string UpdateAvailableLabel() => nameof(UpdateAvailableLabel);
    internal static string CheckUpdatesLabel() => nameof(CheckUpdatesLabel);
    internal static string UpdateAvailableAccessibleName() => nameof(UpdateAvailableAccessibleName);
    internal static string CheckUpdatesAccessibleName() => nameof(CheckUpdatesAccessibleName);
    internal static string SecurityVerificationFailed() => nameof(SecurityVerificationFailed);
    internal static string NoticeActionFailedTitle() => nameof(NoticeActionFailedTitle);
    internal static string SessionEndedTitle() => nameof(SessionEndedTitle);
    internal static string LogoutLabel() => nameof(LogoutLabel);
    internal static string RefreshLabel() => nameof(RefreshLabel);
    internal static string MaximizeLabel() => nameof(MaximizeLabel);
    internal static string NotificationsLabel() => nameof(NotificationsLabel);
    internal static string ProfileLabel() => nameof(ProfileLabel);
    internal static string NoticeOpenLabel() => nameof(NoticeOpenLabel);
    internal static string NoticeReadLabel() => nameof(NoticeReadLabel);
}

/// <summary>The colours of the main window's default avatar.</summary>
internal static class ColorPalette
{
    internal static readonly Color BlueAlt = Color.FromArgb(86, 132, 230);
}

/// <summary>Names the software update's closure hands the installer (a holder: each its own name).</summary>
internal static class IndexPaths
{
    internal static string SessionToken => nameof(SessionToken);
}

/// <summary>The client's server address, as the update's closure reads it: the configured server.</summary>
internal static class ClientApiClient
{
    internal static Uri DefaultBaseUri => baa.z.Url;
}

/// <summary>The application's start-up settings (Program.Main calls it on Windows 10 and later).</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>The account entry of the main window's account menu, kept in step with the saved profile.</summary>
internal static class ProfileEditorDialog
{
    internal static void ApplyProfile(ToolStripMenuItem account, PersonalProfile profile) =>
        account.Text = string.IsNullOrWhiteSpace(profile.RealName) ? profile.Username : profile.RealName;
}
