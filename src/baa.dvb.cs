/*
 * Supplies the fixed display strings used by the sub-ticket card as static methods of the nested
 * dvb class in baa. Each method returns a constant literal. Some serve as label prefixes and
 * button captions, some as status values compared with ticket.Status or passed to status updates,
 * and some as format strings.
 */
using IntegratedManagement.Client;
internal partial class baa
{
    internal partial class dvb
    {
        /// <summary>
        /// Separator placed in front of the card title.
        /// </summary>
        internal static string BDF()
        {
            return " · ";
        }
        internal static string BDf()
        {
            return "工单类型：";
        }
        internal static string BDh()
        {
            return "标准工单";
        }
        internal static string BDI()
        {
            return "结果：";
        }
        internal static string BDi()
        {
            return "退回修改";
        }
        internal static string BDG()
        {
            return "执行：";
        }
        internal static string BDg()
        {
            return " · 结案：";
        }
        internal static string BDH()
        {
            return "补传完成材料";
        }
        internal static string BDl()
        {
            return "转创意报价";
        }
        internal static string BDL()
        {
            return "成本：￥";
        }
        internal static string BDm()
        {
            return "拆分邮寄信息";
        }
        internal static string BDM()
        {
            return "补传材料";
        }
        /// <summary>
        /// A custom DateTime format with a 24-hour clock and no seconds. ActualCompletionTime is
        /// nullable, so a missing time leaves the text ending at the closing prefix.
        /// </summary>
        internal static string alo()
        {
            return "yyyy-MM-dd HH:mm";
        }
        internal static string alZ()
        {
            return "通过确认";
        }
        /// <summary>
        /// Serves both as the status that ticket.Status is compared with to show the confirm
        /// buttons and as the target status of the complete action, so both uses share this one
        /// value.
        /// </summary>
        internal static string dJ()
        {
            return "待确认";
        }
        /// <summary>
        /// Target status that the close buttons on both card kinds pass to UpdateStatusAsync.
        /// </summary>
        internal static string aFH()
        {
            return "已结案";
        }
        internal static string zs()
        {
            return "结案";
        }
        internal static string alt()
        {
            return "去定价";
        }
        internal static string BDJ()
        {
            return "开始制作";
        }
        internal static string BDj()
        {
            return "转定价";
        }
        internal static string akK()
        {
            return "送审复核";
        }
        /// <summary>
        /// Numeric format with exactly two decimals, so a CostPrice of 12.5 shows as 12.50 after
        /// the currency prefix.
        /// </summary>
        internal static string Gr()
        {
            return "0.00";
        }
        internal static string BDK()
        {
            return "拆分";
        }
        internal static string BDk()
        {
            return "转定价报价";
        }
        internal static string It()
        {
            return "删除";
        }
        internal static string BdG()
        {
            return "工单";
        }
        internal static string Bhe()
        {
            return "转创意报价流程";
        }
        internal static string BDN()
        {
            return "转定价报价流程";
        }
        /// <summary>
        /// Compared with ticket.Status to decide whether the review buttons appear on an open card.
        /// </summary>
        internal static string aFI()
        {
            return "审核";
        }
        internal static string aey()
        {
            return "通过审核";
        }
        internal static string alz()
        {
            return "退回制作";
        }
    }
}
