namespace IntegratedManagement.Client
{
    /// <summary>
    /// baa.dvb under another name (the attendance management page reads it): each member hands on
    /// to the getter of the same name. Switch arms need constants, so those members are consts
    /// holding the same text as that getter.
    /// </summary>
    internal static class WEB
    {
        internal static string Fr => baa.dvb.Fr();
        internal static string Gd => baa.dvb.Gd();
        internal static string HM => baa.dvb.HM();
        internal static string IZ => baa.dvb.IZ();
        internal static string Iz => baa.dvb.Iz();
        internal const string JL = nameof(JL);
        internal const string JM = nameof(JM);
        internal static string JN => baa.dvb.JN();
        internal static string JP => baa.dvb.JP();
        internal static string JQ => baa.dvb.JQ();
        internal static string JR => baa.dvb.JR();
        internal static string JW => baa.dvb.JW();
        internal static string JX => baa.dvb.JX();
        internal static string JY => baa.dvb.JY();
        internal const string Jl = nameof(Jl);
        internal static string Jm => baa.dvb.Jm();
        internal static string Jn => baa.dvb.Jn();
        internal static string Jo => baa.dvb.Jo();
        internal static string Jp => baa.dvb.Jp();
        internal static string Jq => baa.dvb.Jq();
        internal static string Jv => baa.dvb.Jv();
        internal static string Jw => baa.dvb.Jw();
        internal static string Jx => baa.dvb.Jx();
        internal const string KA = "PunchMode";
        internal static string KB => baa.dvb.KB();
        internal static string KC => baa.dvb.KC();
        internal static string KD => baa.dvb.KD();
        internal static string KE => baa.dvb.KE();
        internal static string KF => baa.dvb.KF();
        internal const string KG = "LeavePeriod";
        internal const string KH = "LeaveType";
        internal const string KI = "LeaveStart";
        internal static string KJ => baa.dvb.KJ();
        internal static string KK => baa.dvb.KK();
        internal static string KL => baa.dvb.KL();
        internal static string KM => baa.dvb.KM();
        internal static string KN => baa.dvb.KN();
        internal static string KO => baa.dvb.KO();
        internal static string KP => baa.dvb.KP();
        internal static string KQ => baa.dvb.KQ();
        internal const string KR = nameof(KR);
        internal const string KS = nameof(KS);
        internal static string KT => baa.dvb.KT();
        internal static string KU => baa.dvb.KU();
        internal static string KV => baa.dvb.KV();
        internal static string KW => baa.dvb.KW();
        internal static string KX => baa.dvb.KX();
        internal static string KY => baa.dvb.KY();
        internal static string KZ => baa.dvb.KZ();
        internal const string Ka = "Status";
        internal const string Kb = "Address";
        internal static string Kc => baa.dvb.Kc();
        internal static string Kd => baa.dvb.Kd();
        internal static string Ke => baa.dvb.Ke();
        internal static string Kf => baa.dvb.Kf();
        internal static string Kg => baa.dvb.Kg();
        internal static string Kh => baa.dvb.Kh();
        internal static string Ki => baa.dvb.Ki();
        internal static string Kj => baa.dvb.Kj();
        internal static string Kk => baa.dvb.Kk();
        internal static string Kl => baa.dvb.Kl();
        internal static string Km => baa.dvb.Km();
        internal static string Kn => baa.dvb.Kn();
        internal static string Ko => baa.dvb.Ko();
        internal static string Kp => baa.dvb.Kp();
        internal const string Kq = nameof(Kq);
        internal const string Kr = nameof(Kr);
        internal static string Ks => baa.dvb.Ks();
        internal static string Kt => baa.dvb.Kt();
        internal static string Ku => baa.dvb.Ku();
        internal static string Kv => baa.dvb.Kv();
        internal static string Kw => baa.dvb.Kw();
        internal static string Kx => baa.dvb.Kx();
        internal static string Ky => baa.dvb.Ky();
        internal static string Kz => baa.dvb.Kz();
        internal static string aSD => baa.dvb.aSD();
        internal static string aSd => baa.dvb.aSd();
        internal static string fi => baa.dvb.fi();
        internal static string gV => baa.dvb.gV();
        internal static string ht => baa.dvb.ht();
        internal static string jA => baa.dvb.jA();
        internal static string jC => baa.dvb.jC();
        internal static string jD => baa.dvb.jD();
        internal static string jE => baa.dvb.jE();
        internal static string jF => baa.dvb.jF();
        internal static string jG => baa.dvb.jG();
        internal static string jH => baa.dvb.jH();
        internal static string jI => baa.dvb.jI();
        internal static string jJ => baa.dvb.jJ();
        internal static string jK => baa.dvb.jK();
        internal static string jL => baa.dvb.jL();
        internal static string jM => baa.dvb.jM();
        internal static string jN => baa.dvb.jN();
        internal static string jO => baa.dvb.jO();
        internal static string jP => baa.dvb.jP();
        internal static string jQ => baa.dvb.jQ();
        internal static string jR => baa.dvb.jR();
        internal static string jS => baa.dvb.jS();
        internal static string jT => baa.dvb.jT();
        internal static string jU => baa.dvb.jU();
        internal static string jV => baa.dvb.jV();
        internal static string jW => baa.dvb.jW();
        internal static string jX => baa.dvb.jX();
        internal const string jY = "CheckTime";
        internal const string jZ = "CheckType";
        internal static string jc => baa.dvb.jc();
        internal static string jd => baa.dvb.jd();
        internal static string je => baa.dvb.je();
        internal static string jf => baa.dvb.jf();
        internal static string jg => baa.dvb.jg();
        internal static string jh => baa.dvb.jh();
        internal static string ji => baa.dvb.ji();
        internal static string jj => baa.dvb.jj();
        internal static string jk => baa.dvb.jk();
        internal static string jl => baa.dvb.jl();
        internal static string jm => baa.dvb.jm();
        internal static string jn => baa.dvb.jn();
        // A bound member (AttendanceEmployeeSummary.OfficeCount); baa.dvb.jo is a route piece of ClientApi.CustomerManagement.
        internal static string jo => "OfficeCount";
        internal static string jp => baa.dvb.jp();
        internal static string jq => baa.dvb.jq();
        internal static string jr => baa.dvb.jr();
        internal static string js => baa.dvb.js();
        internal static string jt => baa.dvb.jt();
        internal static string ju => baa.dvb.ju();
        internal static string jv => baa.dvb.jv();
        internal static string jw => baa.dvb.jw();
        internal const string jx = nameof(jx);
        internal static string jy => baa.dvb.jy();
        internal static string jz => baa.dvb.jz();
        internal static string tZ => baa.dvb.tZ();
    }

    /// <summary>Texts of the inventory product picker; each is its own name.</summary>
    internal static partial class UiText
    {
        internal static string ReturnProduct => nameof(ReturnProduct);
        internal static string SelectProduct => nameof(SelectProduct);
        internal static string ProductHint => nameof(ProductHint);
        internal static string ProductPick => nameof(ProductPick);
        internal static string Select => nameof(Select);
        internal static string Product => nameof(Product);
        internal static string Stock => nameof(Stock);
        internal static string OrderReturnedQuantity => nameof(OrderReturnedQuantity);
        internal static string Price => nameof(Price);
        internal static string PurchasePrice => nameof(PurchasePrice);
        internal static string TotalAmount => nameof(TotalAmount);
        internal static string Active => nameof(Active);
        internal static string Category => nameof(Category);
        internal static string Loading => nameof(Loading);
        internal static string NoProducts => nameof(NoProducts);
        internal static string SearchFail => nameof(SearchFail);
        internal static string SelectedInfo => nameof(SelectedInfo);
        internal static string Count => nameof(Count);
        internal static string Detail => nameof(Detail);
        internal static string Search => nameof(Search);
        // Not a text: the lookup kind of product categories, which InventoryFields reads as LookupKind.Category.
        internal static string ProductCategory => LookupKind.Category;
    }

    /// <summary>Kinds of the inventory lookups (catalog rows and pick lists); each is its own name.</summary>
    internal static class LookupKind
    {
        internal const string Category = nameof(Category);
        internal const string Customer = nameof(Customer);
    }

    /// <summary>Order kinds of the source picker.</summary>
    internal static class InventoryOrderKinds
    {
        // The picker is opened with the return kind: a sale return picks among the sales orders.
        internal const string Sales = ClientApi.SaleReturn;
    }

    internal static class ReferenceResources
    {
        internal const string DwgExtension = ".dwg"; // file extension: a drawing, shown by its thumbnail
    }
}

namespace Localization
{
    /// <summary>The source picker's text helpers: each gives the text it is handed.</summary>
    internal static class Strings
    {
        internal static string Ip(string text) => text;
        internal static string BaseAccessibleName(string text) => text;
    }
}
